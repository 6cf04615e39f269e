/*
 * Holds the current page and sub-page view models for the UI and raises change notifications when
 * either is replaced. Each change creates a fresh view model, so no page state survives navigating
 * away and back.
 */
using ZalleZo.LocalApp.GUI.ViewModels;
using ReactiveUI;

namespace ZalleZo.LocalApp.Services
{
    public class RoutingService : ReactiveObject, IRoutingService
    {
        private ReactiveObject? currentPage;
        public ReactiveObject? CurrentPage
        {
            get => currentPage;
            private set
            {
                this.RaiseAndSetIfChanged(ref currentPage, value);
            }
        }
        private ReactiveObject? currentSubPage;
        public ReactiveObject? CurrentSubPage
        {
            get => currentSubPage;
            private set
            {
                this.RaiseAndSetIfChanged(ref currentSubPage, value);
            }
        }

        public void ChangePage(object page)
        {
            // Matches the argument against Page values; CompanyId and anything unmatched,
            // including a non-Page object, show the company id page.
            switch (page)
            {
                case Page.CompanyId:
                default:
                    CurrentPage = new CompanyIdPageViewModel();
                    break;
                case Page.SubPageContainer:
                    CurrentPage = new SubPageContainerViewModel();
                    break;
                case Page.AppUpdate:
                    CurrentPage = new AppUpdatePageViewModel();
                    break;
            }
        }

        public void ChangeSubPage(object subPage)
        {
            // Unmatched values, including non-SubPage objects, fall back to the logs sub-page;
            // only Settings picks another.
            switch (subPage)
            {
                default:
                case SubPage.Logs:
                    CurrentSubPage = new LogSubPageViewModel();
                    break;
                case SubPage.Settings:
                    CurrentSubPage = new SettingsSubPageViewModel();
                    break;
            }
        }
    }
}
