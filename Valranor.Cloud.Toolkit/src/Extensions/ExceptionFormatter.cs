namespace Valranor.Cloud.Toolkit.Extensions
{
    public static class ExceptionFormatter
    {
    }
}
