// A namespace PdfCompare.cs imports for classes of the product that this build does not hold (the text
// object model); nothing of it is used.
namespace AlveZa.TextObjects.Model { }
