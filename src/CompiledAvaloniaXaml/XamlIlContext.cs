using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace CompiledAvaloniaXaml
{
    /// <summary>
    /// The service context of the compiled styles in this assembly. It answers for itself as root
    /// object, parent stack and URI context, then through the static providers, then the parent.
    /// </summary>
    public static class XamlIlContext
    {
        public class Context<T> : IServiceProvider, IRootObjectProvider, IAvaloniaXamlIlParentStackProvider, IUriContext
        {
            private readonly IServiceProvider? parentProvider;
            private readonly object[] staticProviders;
            private readonly List<object> parents = new();

            public Context(IServiceProvider? parentProvider, object[] staticProviders, string baseUri)
            {
                this.parentProvider = parentProvider;
                this.staticProviders = staticProviders;
                BaseUri = new Uri(baseUri);
            }

            public T? RootObject { get; set; }
            public object? IntermediateRoot { get; set; }
            public Uri BaseUri { get; set; }

            object IRootObjectProvider.RootObject => RootObject!;
            object IRootObjectProvider.IntermediateRootObject => IntermediateRoot!;

            /// <summary>
            /// The innermost parent comes first.
            /// </summary>
            public IEnumerable<object> Parents => Enumerable.Reverse(parents);

            public void PushParent(object parent) => parents.Add(parent);

            public void PopParent() => parents.RemoveAt(parents.Count - 1);

            public object? GetService(Type serviceType)
            {
                if (serviceType == typeof(IRootObjectProvider)
                    || serviceType == typeof(IAvaloniaXamlIlParentStackProvider)
                    || serviceType == typeof(IUriContext))
                {
                    return this;
                }
                return staticProviders.FirstOrDefault(serviceType.IsInstanceOfType) ?? parentProvider?.GetService(serviceType);
            }
        }
    }

    /// <summary>
    /// Marks the service context of the compiled styles.
    /// </summary>
    public sealed class StyleServiceKey
    {
        public static readonly StyleServiceKey Singleton = new();
    }
}
