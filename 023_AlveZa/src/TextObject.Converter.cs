namespace AlveZa
{
    public partial class TextObject
    {
        /// <summary>The object's number, under the name the converter program (012) uses.</summary>
        public int Id { get { return No; } }
    }
}
