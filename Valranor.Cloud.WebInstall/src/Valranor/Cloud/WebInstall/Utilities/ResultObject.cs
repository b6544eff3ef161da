namespace Valranor.Cloud.WebInstall.Utilities
{
    /// <summary>
    /// Return object of Execute method 
    /// </summary>
    public struct ResultObject
    {
        // Summary:
        //     Gets or sets the number of steps completed.
        public string StepCount;

        // Summary:
        //     Gets or sets the error message that occurred during the installation step.
        public string ErrorMessage;
    }
}
