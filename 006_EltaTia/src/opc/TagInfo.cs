namespace EltaTia.opc
{
    /// <summary>
    /// OPC quality of a tag; the values are the OPC DA quality words passed to OPClib.
    /// </summary>
    public enum TagQuality
    {
        BadNotConnected = 8,
        Good = 192,
    }

    /// <summary>
    /// An OPC tag made for a data point (name "DevName.SlaveName.DpName"); copied by
    /// fenrinixCommon.Assignment through its properties.
    /// </summary>
    public class TagInfo
    {
        public string Datapointid { get; set; }
        public string TagName { get; set; }
        public uint TagHandle { get; set; }
        public bool TagIsWritable { get; set; }
        public string TagType { get; set; }
        public object TagValue { get; set; }
        public TagQuality TagQuality { get; set; }
        public string Formula { get; set; }
        public string ReverseFormula { get; set; }
        public string CurrentDt { get; set; }
    }
}
