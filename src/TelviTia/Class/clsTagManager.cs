/*
 * Holds one tag as a pair of name and value strings, set through the properties or together by the
 * two-argument constructor.
 */
using System;
using AudioConverterLib;


namespace AudioConverterLib
{
   internal class TagItem
    {
        string strTagValue;
        string strTagName;
        /// <summary>
        /// Leaves Name and Value null.
        /// </summary>
        public TagItem()
        {
        }
        public TagItem(string TagName, string TagValue)
        {
            strTagValue = TagValue;
            strTagName = TagName;
 
        }
        public String Value
        {
            get { return strTagValue; }
            set { strTagValue = value; }
        }
        public String Name
        {
            get { return strTagName; }
            set { strTagName = value; }
        }
    }
}
