/*
 * Wraps one named memory-mapped file with a single view starting at offset 0. The map is either
 * opened from an existing name or created new, byte arrays are written into it at a given offset
 * with a bounds check, and both objects are released again. Whenever opening or creating fails,
 * Close runs, so the fields are null afterwards and Write returns 1.
 */
using System;
using System.IO.MemoryMappedFiles;

namespace GlueInspection
{
    /// <summary>
    /// 共享内存：把图像交给画胶检查服务器。Holds one named map and one view of it.
    /// </summary>
    public class ShareMemoryHelper
    {
        private MemoryMappedFile _map;
        /// <summary>
        /// Null until a map has been opened or created, and again after Close; Write relies on this
        /// to refuse writing.
        /// </summary>
        private MemoryMappedViewAccessor _view;

        //打开已存在的共享内存，没有该名字的共享内存时返回false
        public bool GetShareMemoryMap(string name, uint size)
        {
            try
            {
                _map = MemoryMappedFile.OpenExisting(name);
                _view = _map.CreateViewAccessor(0, size);
                return true;
            }
            catch (Exception)
            {
                // Any exception, from an unknown name or from a view that can't be made at this
                // size, releases whatever was already opened and ends as false.
                Close();
                return false;
            }
        }

        //创建共享内存，成功返回0
        public int CreateShareMemoryMap(string name, long size)
        {
            try
            {
                // CreateNew throws when the name already exists, so that case returns 1 through
                // the catch.
                _map = MemoryMappedFile.CreateNew(name, size);
                _view = _map.CreateViewAccessor(0, size);
                return 0;
            }
            catch (Exception)
            {
                Close();
                return 1;
            }
        }

        //把数据写到共享内存的offset处，没有打开或写不下时返回非0
        public int Write(byte[] data, int offset, int length)
        {
            // The sum is taken in long so a large offset and length can't wrap; for example
            // 2,000,000,000 plus 500,000,000 would overflow int and compare as negative.
            if (_view == null || offset < 0 || length < 0 || offset + (long)length > _view.Capacity)
                return 1;
            _view.WriteArray(offset, data, 0, length);
            return 0;
        }

        /// <summary>
        /// Setting both fields to null makes a repeated call do nothing.
        /// </summary>
        public void Close()
        {
            if (_view != null)
                _view.Dispose();
            if (_map != null)
                _map.Dispose();
            _view = null;
            _map = null;
        }
    }
}
