/*
 * Holds a uint handle, an untyped value, a ushort quality and a data point id string that starts
 * empty.
 */
namespace EltaTia.Utils
{
    public class UpdateOpcInfo
    {
        private uint taghandle;
        private object value;
        private ushort quality;
        private string dpId = string.Empty;
        public uint Taghandle { get => taghandle; set => taghandle = value; }
        public object Value { get => value; set => this.value = value; }
        public ushort Quality { get => quality; set => quality = value; }
        public string DpId { get => dpId; set => dpId = value; }
    }
}
