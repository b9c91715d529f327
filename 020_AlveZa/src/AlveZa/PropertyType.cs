/*
 * Pairs a property name with its .NET data type and a private flag fixed at construction, which
 * defaults to false.
 */
using System;

namespace AlveZa
{
    internal class PropertyType
    {
        public string Name;
        public Type DataType;
        bool IsML;
        public PropertyType(string Name, Type DataType, bool IsML = false)
        {
            this.Name = Name;
            this.DataType = DataType;
            this.IsML = IsML;
        }
    }
}
