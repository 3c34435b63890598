/*
 * Data contract carrying a name, a description and an Id, which WCF serializes through the three
 * public properties marked DataMember, whose plain getters and setters read and write the private
 * backing fields.
 */
using System.Runtime.Serialization;

namespace WCFHelpers.Test.Contract
{
    [DataContract]
    public class SimpleInfo
    {
        /// <summary>
        /// Stays null until set, since nothing assigns it a default; description behaves the same
        /// way.
        /// </summary>
        private string name;

        private string description;

        private int id;

        [DataMember]
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        [DataMember]
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }

        [DataMember]
        public int Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }
    }
}
