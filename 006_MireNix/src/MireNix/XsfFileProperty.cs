/*
 * Holds one named property as three public strings; the constructor takes the name and value and
 * always sets the type to "string".
 */
namespace MireNix
{
    class XsfFileProperty
    {
        #region Public member variables
        public string PropertyType;
        public string PropertyName;
        public string PropertyValue;
        #endregion

        #region Public methods
        public XsfFileProperty(string name, string value)
        {
            PropertyName = name;
            PropertyType = "string";
            PropertyValue = value;
        }
        #endregion
    }
}
