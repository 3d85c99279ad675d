/*
 * Carries the description and current value of one data point: ids, names, item id, type, an int
 * read/write setting, slave details, two formulas and an object payload. Every string field starts
 * as string.Empty and Data as an empty string, so a new instance has no null strings. Equals and
 * GetHashCode let instances be compared field by field and placed in hash-based collections.
 */
using System.Collections.Generic;

namespace EltaTia.Utils
{
    public class DataPointInfo
    {
        private string dpId=string.Empty;
        private string dpName=string.Empty;
        private string itemId= string.Empty;
        private string dpType= string.Empty;
        private int isWriteOrRead;
        private string devName = string.Empty;
        private string devId= string.Empty;
        private string slaveIndex= string.Empty;
        private int templateId;
        private object data = "";
        private string slaveName= string.Empty;
        private string formula = string.Empty;
        private string reverseformula = string.Empty;



        public string DpId { get => dpId; set => dpId = value; }
        public string DpName { get => dpName; set => dpName = value; }
        public string ItemId { get => itemId; set => itemId = value; }
        public string DpType { get => dpType; set => dpType = value; }
        public int IsWriteOrRead { get => isWriteOrRead; set => isWriteOrRead = value; }
        public string DevName { get => devName; set => devName = value; }
        public string DevId { get => devId; set => devId = value; }
        public string SlaveIndex { get => slaveIndex; set => slaveIndex = value; }
        public int TemplateId { get => templateId; set => templateId = value; }
        public object Data { get => data; set => data = value; }
        public string SlaveName { get => slaveName; set => slaveName = value; }
        public string Formula { get => formula; set => formula = value; }
        public string ReverseFormula { get => reverseformula; set => reverseformula = value; }

        /// <summary>
        /// The as-cast makes null, or any object that is not a DataPointInfo, return false.
        /// Otherwise the fields from dpId through data are compared in turn, with strings compared
        /// by value through string ==.
        /// </summary>
        public override bool Equals(object obj)
        {
            var info = obj as DataPointInfo;
            return info != null &&
                   dpId == info.dpId &&
                   dpName == info.dpName &&
                   itemId == info.itemId &&
                   dpType == info.dpType &&
                   isWriteOrRead == info.isWriteOrRead &&
                   devName == info.devName &&
                   devId == info.devId &&
                   slaveIndex == info.slaveIndex &&
                   templateId == info.templateId &&
                   data == info.data;
        }

        /// <summary>
        /// Folds the field hashes from left to right. It starts at -2000522763, and each step
        /// multiplies the running value by -1521134295 and adds the next field's hash, so the same
        /// values in another order give another result. Null strings add 0 through
        /// EqualityComparer. The arithmetic wraps on overflow unless the project turns on checked
        /// arithmetic.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -2000522763;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(dpId);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(dpName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(itemId);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(dpType);
            hashCode = hashCode * -1521134295 + isWriteOrRead.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(devName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(devId);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(slaveIndex);
            hashCode = hashCode * -1521134295 + templateId.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<object>.Default.GetHashCode(data);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(slaveName);
            return hashCode;
        }
    }
}
