namespace AlveZa
{
    /// <summary>
    /// Record cursor for report scripts. Each method forwards to adn from the base class and
    /// returns its result unchanged.
    /// </summary>
    public class RecordType : FieldValuesType
    {
        internal RecordType(Report.DataItemBase r) : base(r)
        {

        }

        /// <summary>
        /// Get record data by key
        /// </summary>
        /// <param name="parameters">pass additional key values if any</param>
        public bool Get(params object[] parameters)
        {
           // Key values are forwarded in the order given; a call with no arguments forwards an
           // empty array.
           return adn.FindByKey(parameters);
        }

        /// <summary>
        /// Advance to next record
        /// </summary>
        public bool Next()
        {
            return adn.NextRecord();
        }

        /// <summary>
        /// Move to the first record
        /// </summary>
        public bool First()
        {
            return adn.FindFirst();
        }

        /// <summary>
        /// Set filter to the underlying dataset
        /// </summary>
        public void SetFilter(string ExternalFieldName, string Filter)
        {
            adn.SetFilter(ExternalFieldName, Filter);
        }
    }
}
