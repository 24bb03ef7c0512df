// Stand-in for Prism's Prism.Navigation (Prism.Forms is not served here): the navigation
// interfaces that the library's view model and page bases implement.
using System.Collections.Generic;

namespace Prism.Navigation
{
    /// <summary>
    /// Parameters handed to a view model when it is navigated to or from.
    /// </summary>
    public interface INavigationParameters
    {
    }

    /// <summary>
    /// Plain navigation parameters: name and value pairs.
    /// </summary>
    public class NavigationParameters : Dictionary<string, object>, INavigationParameters
    {
    }

    /// <summary>
    /// Told when navigation leaves or reaches the implementer.
    /// </summary>
    public interface INavigatedAware
    {
        void OnNavigatedFrom(INavigationParameters parameters);

        void OnNavigatedTo(INavigationParameters parameters);
    }

    /// <summary>
    /// Told when its page is removed, to release its resources.
    /// </summary>
    public interface IDestructible
    {
        void Destroy();
    }

    /// <summary>
    /// Told before navigation to it completes.
    /// </summary>
    public interface IInitialize
    {
        void Initialize(INavigationParameters parameters);
    }
}
