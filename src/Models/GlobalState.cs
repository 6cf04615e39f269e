/*
 * Holds the app-wide service provider; it must be set before services that resolve from it are
 * constructed.
 */
using System;
using System.Collections.Concurrent;

namespace ZalleZo.LocalApp.Models
{
    public static class GlobalState
    {
        public static IServiceProvider ServiceProvider { get; set; }
    }
}
