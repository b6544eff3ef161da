namespace Valranor.Cloud.IO.Files
{
    public static class Html
    {
        public const string HtmlFileExtenstion = "html";
    }

    public static class Text
    {
        public const string TextFileExtenstion = "txt";
    }
}
