/*
 * A base Xamarin.Forms page that turns on the iOS safe area, gives each page a test-automation id,
 * and passes its appearing and disappearing events to a view model taken from BindingContext.
 * Destroy runs the overridable cleanup hooks once per instance.
 */
using Xamarin.Forms;
using Prism.Navigation;

using Xamarin.Essentials;

namespace PersistenceFramework
{
    public class BaseContentPage : ContentPage, IDestructible
    {
        public BaseContentPage()
        {
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
            SetToolbar();
            // Uses the runtime type, so each subclass gets its own id; a subclass named LoginPage
            // gets "LoginPage".
            AutomationId = GetType().Name;
        }

        private IViewModel _viewModel;
        protected IViewModel ViewModel
        {
            get
            {
                // The first IViewModel found is cached, so a later BindingContext change is not
                // picked up unless the setter is used. If BindingContext is not an IViewModel,
                // this returns null and checks again on the next read.
                if ( _viewModel == null && BindingContext != null && BindingContext is IViewModel )
                {
                    _viewModel = (IViewModel)BindingContext;
                }
                return _viewModel;
            }
            set
            {
                _viewModel = value;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if ( ViewModel != null )
                ViewModel?.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if ( ViewModel != null )
                ViewModel?.OnDisappearing();
        }

        private bool _isAppearing;
        public bool IsAppearing
        {
            get
            {
                return _isAppearing;
            }
            set
            {
                _isAppearing = value;
            }
        }

        private bool _isDisappearing;
        public bool IsDisappearing
        {
            get
            {
                return _isDisappearing;
            }
            set
            {
                // Any assignment, true or false, calls OnDisappearing on the view model.
                _isDisappearing = value;
                if ( ViewModel != null )
                    ViewModel.OnDisappearing();
            }
        }

        public void DisableNavigationBar()
        {
            NavigationPage.SetHasNavigationBar(this, false);
        }

        /// <summary>
        /// Sets default toolbar settings
        /// </summary>
        private void SetToolbar()
        {
        }
        #region Destroy (dispose)
        private bool disposedValue;

        /// <summary>
        /// Destroys the view and the view model. Releases resources.
        /// </summary>
        /// <param name="disposing">If set to <c>true</c> disposing.</param>
        protected virtual void Destroy(bool disposing)
        {
            // Once disposedValue is set, later calls do nothing, so the hooks run at most once.
            if ( !disposedValue )
            {
                if ( disposing )
                {
                    DestroyManagedResources();
                }

                // The unmanaged hook runs even when disposing is false.
                DestroyUnmanagedResources();

                disposedValue = true;
            }
        }

        /// <summary>
        /// Destroys managed resources.
        /// </summary>
        protected virtual void DestroyManagedResources()
        { }

        /// <summary>
        /// Destroys unmanaged resources.
        /// </summary>
        protected virtual void DestroyUnmanagedResources()
        { }

        /// <summary>
        /// Destroys this instance.
        /// </summary>
        public void Destroy()
        {
            // Passing true makes both the managed and unmanaged hooks run.
            Destroy(true);
        }
        #endregion
    }
}
