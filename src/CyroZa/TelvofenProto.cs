/*
 * Defines the one protobuf-net message exchanged with the inspection server: a machine id, a
 * module id, a command string, its parameter string and an integer result. All five carry fixed
 * tag numbers 1 to 5 and are marked required. The three integers use FixedSize, so each goes on
 * the wire as four fixed bytes rather than a varint. IExtensible lets protobuf-net keep fields a
 * received message has beyond these five.
 */
using System;

namespace CyroZa
{
    using ProtoBuf;
    /// <summary>
    /// TelvofenProto类，采用C#描述
    /// c#序列化、反序列化 protobuf定义
    /// protobuf的内容定义描述
    ///    "required", "指定一个字段必须要提供"，
    ///    "optional", "表示一个字段可选，也就是可以设置也可以不设置"，
    ///    "repeated" "这个字段可以被重复任意次数（包括0次）"
    /// </summary>
    /// 设备信息
    [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"TelvofenProto")]
    public class TelvofenProto : global::ProtoBuf.IExtensible
    {        
        /// <summary>
        /// Peers match fields by the tag numbers in the ProtoMember attributes, not by these names,
        /// so changing a tag breaks messages in both directions.
        /// </summary>
        private int _machineId;
        private int _autosocketId;
        private string _CMD;
        private string _Param;
        private int _Result;
        //* 设备信息
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"machineId", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]
        public int machineId
        {
            get { return _machineId; }
            set { _machineId = value; }
        }

        //* 模组
        [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"autosocketId", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]
        public int autosocketId
        {
            get { return _autosocketId; }
            set { _autosocketId = value; }
        }

        //* ￥发指令(string)
        [global::ProtoBuf.ProtoMember(3, IsRequired = true, Name = @"CMD", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public string CMD
        {
            get { return _CMD; }
            set { _CMD = value; }
        }

        //指令参数
        [global::ProtoBuf.ProtoMember(4, IsRequired = true, Name = @"Param", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public string Param
        {
            get { return _Param; }
            set { _Param = value; }
        }
        
        //* 0成功1失败, 启动状态
        [global::ProtoBuf.ProtoMember(5, IsRequired = true, Name = @"Result", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]
        public int Result
        {
            get { return _Result; }
            set { _Result = value; }
        }
        /// <summary>
        /// Holds fields outside the contract; it stays null until protobuf-net asks for it with
        /// createIfMissing true.
        /// </summary>
        private global::ProtoBuf.IExtension extensionObject;

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        {   return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);  }
     
    }

}
