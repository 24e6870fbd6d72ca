namespace NetSpot.Deployment.Models
{
    /// <summary>
    /// A prompt behavior.
    /// </summary>
    public interface IPrompt
    {
        /// <summary>
        /// Gets or sets a value indicating whether user has confirmed or declined prompt dialog.
        /// </summary>
        bool IsConfirmed { get; set; }
    }
}
