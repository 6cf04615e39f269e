using ReactiveUI;

namespace ZalleZo.LocalApp.Services
{
    /// <summary>
    /// Interface for routing functions that handle page navigation within the main window of the LocalApp.
    /// </summary>
    public interface IRoutingService
    {
        /// <summary>
        /// Represents the current view being displayed in the main window, bound to the main view model).
        /// </summary>
        ReactiveObject CurrentPage { get; }

        /// <summary>
        /// Represents the current sub-page being displayed when the CurrentPage property is equal to SubPageContainer.
        /// </summary>
        ReactiveObject CurrentSubPage { get; }

        /// <summary>
        /// Changes the current page to the specified page.
        /// </summary>
        /// <param name="page">The desired page to display</param>
        void ChangePage(object page);

        /// <summary>
        /// Changes the currently displayed sub-page when the current page is set to Subpage.
        /// </summary>
        void ChangeSubPage(object subPage);
    }

    /// <summary>
    /// Enum for the main pages.
    /// </summary>
    public enum Page
    {
        /// <summary>
        /// CompanyId has value zero, so it is the default for an unset Page. SubPageContainer is
        /// the page whose content is chosen by CurrentSubPage.
        /// </summary>
        CompanyId,
        SubPageContainer,
        AppUpdate
    }

    /// <summary>
    /// Enum for the sub-pages.
    /// </summary>
    public enum SubPage
    {
        /// <summary>
        /// These only take effect while the current page is SubPageContainer. Logs has value zero
        /// and is the default.
        /// </summary>
        Logs,
        Settings
    }
}
