/*
 * Holds a property name, its data type and a private flag set from the optional constructor
 * argument.
 */
using System;
using System.Windows.Forms.Design;
using System.Drawing.Design;

namespace AlveZa
{
    internal class PropertyType
    {
        public string Name;
        public Type DataType;
        private bool IsML;
        
        public PropertyType(string Name, Type DataType, bool IsML = false)
        {
            this.Name = Name;
            this.DataType = DataType;
            this.IsML = IsML;
        }
    }
}
