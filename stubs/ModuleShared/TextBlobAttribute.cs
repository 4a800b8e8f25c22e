// Stand-in for SQLiteNetExtensions' TextBlob attribute (the package is not served): the property is kept as
// text in the property that it names, and sqlite-net itself leaves it alone.
using SQLite;

namespace SQLiteNetExtensions.Attributes
{
    public class TextBlobAttribute : IgnoreAttribute
    {
        public TextBlobAttribute(string textProperty) => TextProperty = textProperty;

        public string TextProperty { get; }
    }
}
