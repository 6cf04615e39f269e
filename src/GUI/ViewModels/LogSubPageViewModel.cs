/*
 * Hands the registered log service to the log sub-page view; LogService stays null when no service
 * provider has been set up.
 */
using DynamicData;
using ZalleZo.LocalApp.Services;
using ReactiveUI;
using System.Reactive.Linq;
using Avalonia.Controls;
using ZalleZo.LocalApp.Models;
using Microsoft.Extensions.DependencyInjection;

namespace ZalleZo.LocalApp.GUI.ViewModels
{
    public class LogSubPageViewModel : ReactiveObject
    {
        public ILogService? LogService { get; private set; }

        public LogSubPageViewModel()
        {
            this.LogService = GlobalState.ServiceProvider?.GetRequiredService<ILogService>();
        }
    }
}
