using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Navigation;
using PersistenceFramework;

namespace PersistenceFramework
{
    /// <summary>
    /// Base view model for all view models, supporting offline client storage services
    /// and many utility methods.
    /// </summary>
    public class BasePageViewModel : BindableBase, IViewModel, INavigatedAware, IDestructible, IInitialize
    {

        /// <summary>
        /// optional. Used to cross-reference an instance with a given log statement.
        /// </summary>
        /// <value>The instance identifier.</value>
        public string InstanceId { get; set; }

        /// <summary>
        /// Gets the ioc container.
        /// </summary>
        /// <value>The ioc container.</value>
        protected static Prism.Ioc.IContainerProvider _iocContainer;

        /// <summary>
        /// Gets the Persistence settings.
        /// </summary>
        /// <value>The Persistence settings.</value>
        protected static IPersistenceSettings _persistenceSettings;

        /// <summary>
        /// Gets the page dialog service.
        /// </summary>
        /// <value>The page dialog service.</value>
        protected static Prism.Services.IPageDialogService _pageDialogService;

        /// <summary>
        /// to enable debug mode programatically
        /// </summary>
        public virtual bool DebugMode { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:PersistenceFramework.BasePageViewModel"/> class.
        /// </summary>
        public BasePageViewModel()
        {
            // Throws for a class name under three characters. Minutes and seconds only, so ids can
            // repeat an hour apart.
            InstanceId = $"{GetType().Name.Substring(0, 3)}{DateTime.Now.ToString("mmss.fff")}";
            // These fields are static, so every new view model overwrites them for all instances.
            _iocContainer = PersistenceRegistration.Current.IocContainer;
            _persistenceSettings = _iocContainer.Resolve<IPersistenceSettings>();
            _pageDialogService = _iocContainer.Resolve<Prism.Services.IPageDialogService>();

            // Goes through the ErrorMessage setter, which sets IsError to false and raises the
            // property change.
            ErrorMessage = "";
            DebugMode = _persistenceSettings.DebugMode;

            if ( _persistenceSettings.DebugMode )
            {
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}| Calling {GetType()} |{LogHelpers.GetMethodName(".ctor")}");
            }
            
            // Registered so app-level sleep and resume can reach live view models. Destroy removes
            // it again under the same setting.
            if ( _persistenceSettings.SleepAndResumeViewModelEnabled && ! CurrentViewModels.Contains( this ) )
				CurrentViewModels.Add( this );
        }
        
        #region Properties

        /// <summary>
        /// Gets or sets the title text.
        /// </summary>
        /// <value>The title text.</value>
        public string TitleText { get; set; }

        /// <summary>
        /// general boolean flag that can be used to indicate if view model is in an error state
        /// (for example if validation check has not been successful, or a service call hasn't
        /// been successful). Invariably automtically set to True if the ErrorMessage has
        /// something in it.
        /// </summary>
        /// <value><c>true</c> if this instance is error; otherwise, <c>false</c>.</value>
        public bool IsError { get; set; }

        /// <summary>
        /// Gets the error messagesd to be displayed componentwise.
        /// </summary>
        /// <value>The error messages.</value>
        public List<string> ErrorMessageArray { get; set; } = new List<string>();

        /// <summary>
        /// Gets the warning messages to be displayed componentwise.
        /// </summary>
        /// <value>The warning messages.</value>
        public List<string> WarningMessageArray { get; set; } = new List<string>();

        /// <summary>
        /// Starts empty and not null, so bindings see an empty string before the first set.
        /// </summary>
        private string _errorMessage = "";
        /// <summary>
        /// user display friendly error message for the view model in general. Setting of this 
        /// also automatically sets IsError to True if the string is not empty. Null or empty
        /// string will clear this and IsError.
        /// </summary>
        /// <value>The error message.</value>
        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            set
            {
                // IsError follows the new value even when the dialog path returns before storing
                // it.
                if ( string.IsNullOrEmpty( value ) )
                {
                    IsError = false;
                }
                else
                {
                    IsError = true;
                }

                // With dialogs on, a non-empty message is shown but never stored or raised, so
                // ErrorMessage keeps its old value. The dialog task is not awaited.
                if ( ! string.IsNullOrEmpty( value ) && _persistenceSettings.ErrorMessagesAsDialogs )
                {
                    DisplayErrorMessage( value );
                    return;
                }

                // SetProperty raises PropertyChanged only when the value actually changes.
                SetProperty( ref _errorMessage, value );

            }
        }

        /// <summary>
        /// user display friendly warning message for the view model in general. 
        /// This will result in a dialog to continue etc
        /// </summary>
        /// <value>The warning message.</value>
        public string WarningMessage { get; set; }

        /// <summary>
        /// Displays the error message.
        /// </summary>
        /// <returns>The error message.</returns>
        /// <param name="message">Message.</param>
        protected virtual async Task DisplayErrorMessage( string message )
        {
            await _pageDialogService.DisplayAlertAsync( "Error", message, "Ok" );
        }

        /// <summary>
        /// Displays the warning message.
        /// </summary>
        /// <returns>True if the user chose to continue.</returns>
        /// <param name="message">Message.</param>
        protected virtual async Task<bool> DisplayWarningMessage( string message )
        {
            // Resolves to true only when the user picks "Yes".
            return await _pageDialogService.DisplayAlertAsync( "Warning", message, "Yes", "No" );
        }
        #endregion

        #region viewmodel tracking
        /// <summary>
        /// Gets a value indicating whether the view model has changed since initial creation
        /// or last save.
        /// </summary>
        /// <value><c>true</c> if it has changed; otherwise, <c>false</c>.</value>
        protected bool HasChanged { get; private set; }

        /// <summary>
        /// Sets the something has changed flag. All model property setters will
        /// trigger this automatically.
        /// </summary>
        protected virtual void SetSomethingHasChanged()
        {
            HasChanged = true;
        }

        /// <summary>
        /// Unclears the has changed tracker. Set automatically during OnAppearing.
        /// </summary>
        protected virtual void SetNothingHasChanged()
        {
            HasChanged = false;
        }
        #endregion

        #region setters

        /// <summary>
        /// Sets the model property.
        /// </summary>
        /// <returns><c>true</c>, if model property was set, <c>false</c> otherwise.</returns>
        /// <param name="storage">Storage.</param>
        /// <param name="value">Value.</param>
        /// <param name="propertyName">Property name.</param>
        protected bool SetModelProperty<T>( ref T storage, T value, string propertyName = null )
        {
            // Every model setter call marks the view model as changed and clears the error, even
            // when the value is the same.
            SetSomethingHasChanged();
            ErrorMessage = "";
            return SetProperty( ref storage, value, propertyName );
        }
        #endregion

        #region methods

        /// <summary>
        /// Things that need to be done on Appearing of page.
        /// </summary>
        public virtual void OnAppearing()
        {
            // Treats the state at page appearance as the baseline for HasChanged.
            SetNothingHasChanged();
	            
            if ( _persistenceSettings.DebugDetailMode )
            {
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}| Appearing {GetType()} |{LogHelpers.GetMethodName( "OnAppearing" )}");
            }
        }

        /// <summary>
        /// Things that need to be done on disappearing
        /// </summary>
        public virtual void OnDisappearing()
        {
            if ( _persistenceSettings.DebugDetailMode )
            {
                Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss.fff")}| Disappearing {GetType()} |{LogHelpers.GetMethodName( "OnDisappearing" )}");
            }
        }

        /// <summary>
        /// Things that need to be done on Sleep
        /// </summary>
        public virtual void OnSleep() { }

        /// <summary>
        /// Things that need to be done on resume from Sleep
        /// </summary>
        public virtual void OnResume() { }

        /// <summary>
        /// used to check if the instance is valid, i.e. all checks pass.
        /// model can be null, however then each property needs to be internally checked.
        /// </summary>
        /// <returns><c>true</c>, if valid, <c>false</c> otherwise.</returns>
        /// <param name="model">Model.</param>
        /// <param name="ignoreErrorDisplay">If set to <c>true</c> ignore error display.</param>
        /// <param name="maxErrors">int.</param>
		protected virtual bool IsValid( object model = null, bool ignoreErrorDisplay = false, int maxErrors = 5 )
		{
			// Cleared first so that errors from an earlier call are not counted again.
			ErrorMessageArray.Clear();
			// A null model runs the parameterless check, which reads state held by the view model
			// itself.
			if ( model == null ) // the model data couid be separately stored in the viewmodel, then go there
				DoErrorCheck();
			else
				DoErrorCheck( model );

			if ( ErrorMessageArray.Count == 0 )
				return true;

			// one or more errors
			int errorCount = ErrorMessageArray.Count;
			string message = "";
			// With one error the message is that error alone, with no joining.
			if ( errorCount == 1 )
				message = ErrorMessageArray[ 0 ];

			// At most maxErrors messages are joined. For example, 7 errors with maxErrors 5 give
			// five joined texts plus " (+ 2 more)".
			if ( errorCount > 1 )
				message = string.Join( ". ", ErrorMessageArray.Take( maxErrors ) );

			if ( errorCount > maxErrors )
				message = message + $" (+ {errorCount - maxErrors} more)";

			// The message is still built when display is suppressed, but only the false result
			// tells the caller.
			if ( ! ignoreErrorDisplay )
				ErrorMessage = message;

			return false;
		}

		/// <summary>
		/// used to check if the instance raises warnings, and if so asks the user whether to continue.
		/// model can be null, however then each property needs to be internally checked.
		/// </summary>
		/// <returns><c>true</c>, if there are no warnings or the user chose to continue, <c>false</c> otherwise.</returns>
		/// <param name="model">Model.</param>
		/// <param name="ignoreWarningDisplay">If set to <c>true</c> ignore warning display.</param>
		protected virtual async Task<bool> IsWarningCheck( object model = null, bool ignoreWarningDisplay = false )
        {
            // Cleared first so warnings from an earlier check are not counted again.
            WarningMessageArray.Clear();

            // Stays false when display is suppressed, so warnings with ignoreWarningDisplay set
            // always give false.
            bool response = false;

            if ( model == null ) // the model data couid be separately stored in the viewmodel, then go there
                DoWarningCheck();
            else
                DoWarningCheck( model );

            // No warnings means the caller may continue without asking.
            if ( WarningMessageArray.Count == 0 )
                return true;

            // one or more warnings
            int warningCount = WarningMessageArray.Count;
            string message = "";
            if ( warningCount == 1 )
                message = WarningMessageArray[ 0 ];

            // Unlike errors, all warnings are joined with no cap, one per line.
            if ( warningCount > 1 )
                message = string.Join( ".\n", WarningMessageArray.AsEnumerable() );

            if ( !ignoreWarningDisplay )
            {
                // Stored before the dialog so overrides of DisplayWarningMessage can read it.
                WarningMessage = message;
                response = await DisplayWarningMessage( WarningMessage );
            }

            return response;
        }

        /// <summary>
        /// Does the error check
        /// </summary>
        /// <param name="model">Necessary if != bool. If null must do each check internally. Must never overwrite ReactiveViewModel.validate()</param>
        protected virtual void DoErrorCheck( Object model )
        {
        }

        /// <summary>
        /// Does the error check. uses the class model itself.
        /// </summary>
        protected virtual void DoErrorCheck()
        {
        }

        /// <summary>
        /// Does the warning check
        /// </summary>
        /// <param name="model">Necessary if != bool. If null must do each check internally. Must never overwrite ReactiveViewModel.validate()</param>
        protected virtual void DoWarningCheck( Object model )
        {
        }

        /// <summary>
        /// Does the warning check. uses the class model itself.
        /// </summary>
        protected virtual void DoWarningCheck()
        {
        }
        /// <summary>
        /// Runs an action and make sure it cannot be initiated twice concurrently.
        /// Typically used for commands to make sure they can only run once.
        /// </summary>
        /// <returns>The run.</returns>
        /// <param name="operation">Operation.</param>
        public async Task SingleRun( Func<Task> operation )
        {
            // The check and the set happen together under the lock, so only one caller can claim
            // the run. A second caller returns at once and does not wait.
            lock ( _lock )
            {
                if ( CommandInitiated )
                    return;

                CommandInitiated = true;
            }
            // The exception is caught and held so the flag can be cleared before it is thrown
            // again.
            Exception commandException = null;
            try
            {
                await operation();
            }
            catch ( Exception ex )
            {
                commandException = ex;
            }
            if ( commandException != null )
            {
                CommandInitiated = false;
                // Rethrown with its original stack trace.
                ExceptionDispatchInfo.Capture( commandException ).Throw();
            }

            // Reached only on success. The failure path clears the flag itself before throwing.
            CommandInitiated = false;
        }

        /// <summary>
        /// Runs an action and make sure it cannot be initiated twice concurrently.
        /// Typically used for commands to make sure they can only run once.
        /// </summary>
        /// <returns>The run.</returns>
        /// <param name="operation">Operation.</param>
        public async Task SingleRun( Action operation )
        {
            // weird this but "await operation" doesn't work; subscriber is not asynchronous (as opposed
            // to viewmodel which is asynchronous)
            await SingleRun( async () =>
            {
                // Makes the lambda truly asynchronous around the synchronous action. The action
                // still runs on the continuation.
                await Task.Delay(1);
                operation();
            } );
        }

        internal AsyncLock _lock = new AsyncLock();
        /// <summary>
        /// Public and settable, so outside code that sets it true blocks SingleRun until it is
        /// cleared.
        /// </summary>
        public bool CommandInitiated { get; set; }

        #endregion

        #region navigation
        /// <summary>
        /// Gets or sets the list of current (page) view models. Used to call
        /// specific pages on SleepResume etc from App etc.
        /// </summary>
        /// <value>The current view models.</value>
        public static List<BasePageViewModel> CurrentViewModels { get; private set; } = new List<BasePageViewModel>();

		public virtual void OnNavigatedFrom( INavigationParameters parameters )
		{

		}

		/// <summary>
		/// Raises the navigated to event.
		/// </summary>
		/// <param name="parameters">Parameters.</param>
		public virtual void OnNavigatedTo( INavigationParameters parameters )
		{
			// Takes the text before the first "ViewModel". A name beginning with "ViewModel" gives
			// an empty string, and the full type name is used instead.
			var screenName = GetType().Name.Split( new string[] { "ViewModel" }, StringSplitOptions.None ).FirstOrDefault();
			if ( string.IsNullOrEmpty( screenName ) )
				screenName = GetType().Name;
			LogServices.LogNavigationEvent( screenName );
		}

		/// <summary>
		/// Prism calls this before navigation completes, so OnNavigatingTo also logs a navigation
		/// event, in addition to the one from OnNavigatedTo.
		/// </summary>
		public void Initialize( INavigationParameters parameters )
		{
			OnNavigatingTo( parameters );
		}

		public virtual void OnNavigatingTo( INavigationParameters parameters )
		{
			var screenName = GetType().Name.Split( new string[] { "ViewModel" }, StringSplitOptions.None ).FirstOrDefault();
			if ( string.IsNullOrEmpty( screenName ) )
				screenName = GetType().Name;
			LogServices.LogNavigationEvent( screenName );
		}
		#endregion
        #region Destroy (dispose)
        /// <summary>
        /// Makes the resource cleanup run only once when Destroy is called repeatedly.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Destroys the view model and related.
        /// </summary>
        /// <param name="disposing">If set to <c>true</c> disposing.</param>
        protected virtual void Destroy(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DestroyManagedResources();
                }

                DestroyUnmanagedResources();

                disposedValue = true;
            }

            // Sits outside the disposed guard, so removal from the list is attempted on every
            // call.
            if ( _persistenceSettings.SleepAndResumeViewModelEnabled && CurrentViewModels.Contains( this ) )
                CurrentViewModels.Remove( this );
        }

        /// <summary>
        /// Destroys managed resources.
        /// </summary>
        public virtual void DestroyManagedResources()
        { }

        /// <summary>
        /// Destroys unmanaged resources.
        /// </summary>
        protected virtual void DestroyUnmanagedResources()
        { }

        /// <summary>
        /// Destroys this instance.
        /// </summary>
        public virtual void Destroy()
        {
            // Do not change this code. Put cleanup code in Destroy(bool disposing) above.
            Destroy(true);
        }
        #endregion
    }

    /// <summary>
    /// Interface i view.
    /// </summary>
    public interface IViewModel
    {
        /// <summary>
        /// Called by BaseContentPage to forward page lifecycle events to the bound view model.
        /// </summary>
        void Destroy();
        void OnAppearing();
        void OnDisappearing();
    }
}
