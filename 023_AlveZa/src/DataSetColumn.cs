/*
 * Holds a column's source expression with the id and index of its data item, all set by the
 * constructor.
 */
namespace AlveZa
{
    public class DataSetColumn
    {
        public string SourceExpr;
        public string DataItemId;
        public int DataItemIndex;


        public DataSetColumn(string SourceExpr, string DataItemId, int DataItemIndex)
        {
            this.SourceExpr = SourceExpr;
            this.DataItemId = DataItemId;
            this.DataItemIndex = DataItemIndex;

        }
    }
}
