/*
 * Names the distinct states the main view can be in.
 */
namespace NetSpot.Deployment.ViewModels.Main
{
    public enum MainViewState
    {
        /// <summary>
        /// Empty is zero, so it is the default for unset fields.
        /// </summary>
        Empty,
        Preparation,
        Confirmation,
        Deployment,
        Succeed,
        Aborted
    }
}
