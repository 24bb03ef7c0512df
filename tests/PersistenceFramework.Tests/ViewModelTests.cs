/*
 * Tests for the framework's page view model and content page base classes, using small subclasses.
 * TestViewModel feeds its Errors and Warnings lists into the base error and warning checks, and
 * counts lifecycle callbacks. TestPage counts how often its managed resources are released. Every
 * test reads shared static state in TestApp, such as settings, recorded dialogs and logs, and some
 * tests change it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prism.Navigation;
using Xamarin.Forms;
using Xunit;

namespace PersistenceFramework.Tests
{
    /// <summary>
    /// A page's view model, as an app writes one.
    /// </summary>
    public class TestViewModel : BasePageViewModel
    {
        /// <summary>
        /// Each run of the base error check copies these messages into its array, so a test picks
        /// what validation finds.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>
        /// Lifecycle counters that the page test compares with expected counts.
        /// </summary>
        public int Slept, Resumed, Appeared, Disappeared;
        private string _name;

        public string Name
        {
            get => _name;
            // The SetModelProperty test shows that this setter marks the model changed and clears
            // ErrorMessage before Name's change is raised.
            set => SetModelProperty(ref _name, value, nameof(Name));
        }

        public bool Changed => HasChanged;

        /// <summary>
        /// maxErrors caps how many messages are joined into ErrorMessage.
        /// </summary>
        public bool Validate(int maxErrors, bool ignoreErrorDisplay = false) => IsValid(null, ignoreErrorDisplay, maxErrors);

        public Task<bool> CheckWarnings(bool ignoreWarningDisplay = false) => IsWarningCheck(null, ignoreWarningDisplay);

        protected override void DoErrorCheck() => ErrorMessageArray.AddRange(Errors);

        protected override void DoWarningCheck() => WarningMessageArray.AddRange(Warnings);

        public override void OnSleep() => Slept++;

        public override void OnResume() => Resumed++;

        public override void OnAppearing()
        {
            // The base call must stay, because the SetModelProperty test expects appearing to
            // reset Changed.
            base.OnAppearing();
            Appeared++;
        }

        public override void OnDisappearing() => Disappeared++;
    }

    /// <summary>
    /// The navigation test expects the logged screen name for this class to be "Orders".
    /// </summary>
    public class OrdersViewModel : TestViewModel
    {
    }

    public class TestPage : BaseContentPage
    {
        public int Destroyed;

        /// <summary>
        /// Counting lets the page test check that two Destroy calls release resources only once.
        /// </summary>
        protected override void DestroyManagedResources() => Destroyed++;
    }

    public class ViewModelTests
    {
        public ViewModelTests()
        {
            // xUnit builds a new instance for each test, so TestApp.Start runs before every test.
            TestApp.Start();
        }

        [Fact]
        public void ErrorMessage_SetsIsError_OrShowsADialogWhenErrorsAreDialogs()
        {
            var viewModel = new TestViewModel { ErrorMessage = "Name is missing" };
            Assert.True(viewModel.IsError);
            Assert.Equal("Name is missing", viewModel.ErrorMessage);

            viewModel.ErrorMessage = "";
            Assert.False(viewModel.IsError);

            // With errors shown as dialogs, IsError stays true and the text goes to an "Error"
            // alert, not to ErrorMessage.
            TestApp.Settings.ErrorMessagesAsDialogs = true;
            viewModel.ErrorMessage = "Server down";
            Assert.True(viewModel.IsError);
            Assert.Equal("", viewModel.ErrorMessage);
            Assert.Contains("Error|Server down", TestApp.Dialogs.Alerts);

            // Clearing the error with null raises no new alert, so only the earlier one is
            // recorded.
            viewModel.ErrorMessage = null;
            Assert.False(viewModel.IsError);
            Assert.Single(TestApp.Dialogs.Alerts);
        }

        [Fact]
        public void IsValid_JoinsAtMostMaxErrorsMessages()
        {
            var viewModel = new TestViewModel();
            Assert.True(viewModel.Validate(5));

            viewModel.Errors.AddRange(new[] { "a", "b", "c", "d" });
            Assert.False(viewModel.Validate(2));
            // Four errors with a limit of 2 join "a" and "b" with ". " and add the count of the
            // other two.
            Assert.Equal("a. b (+ 2 more)", viewModel.ErrorMessage);

            viewModel.Errors.RemoveRange(1, 3);
            viewModel.ErrorMessage = "";
            // With ignoreErrorDisplay the check still fails, but ErrorMessage stays empty.
            Assert.False(viewModel.Validate(2, ignoreErrorDisplay: true));
            Assert.Equal("", viewModel.ErrorMessage);
            Assert.False(viewModel.Validate(2));
            Assert.Equal("a", viewModel.ErrorMessage);
        }

        [Fact]
        public async Task IsWarningCheck_AsksTheUserOnlyWhenThereAreWarnings()
        {
            var viewModel = new TestViewModel();
            Assert.True(await viewModel.CheckWarnings());
            Assert.Empty(TestApp.Dialogs.Alerts);

            viewModel.Warnings.AddRange(new[] { "Late", "Large" });
            Assert.True(await viewModel.CheckWarnings());
            // Two warnings give one "Warning" alert with the messages joined by ".\n". Accepting
            // it returns true.
            Assert.Equal("Warning|Late.\nLarge", Assert.Single(TestApp.Dialogs.Alerts));

            TestApp.Dialogs.Accept = false;
            Assert.False(await viewModel.CheckWarnings());
            TestApp.Dialogs.Accept = true;
            // When warnings exist and their display is skipped, the check returns false even
            // though Accept is true.
            Assert.False(await viewModel.CheckWarnings(ignoreWarningDisplay: true));
        }

        [Fact]
        public async Task SingleRun_RefusesASecondConcurrentRunAndClearsAfterAFailure()
        {
            var viewModel = new TestViewModel();
            var release = new TaskCompletionSource<bool>();
            var runs = 0;

            // The first run stays pending until release completes. A second call made meanwhile
            // returns without running its body.
            var first = viewModel.SingleRun(async () => { runs++; await release.Task; });
            await viewModel.SingleRun(async () => { runs++; await Task.CompletedTask; });
            Assert.Equal(1, runs);
            release.SetResult(true);
            await first;

            // The exception reaches the caller and the running state is cleared, so the next call
            // runs and runs becomes 2.
            await Assert.ThrowsAsync<InvalidOperationException>(() => viewModel.SingleRun(() => throw new InvalidOperationException()));
            await viewModel.SingleRun(() => runs++);
            Assert.Equal(2, runs);
        }

        [Fact]
        public void SetModelProperty_MarksChangedAndClearsTheError_UntilAppearing()
        {
            var viewModel = new TestViewModel { ErrorMessage = "old" };
            var raised = new List<string>();
            viewModel.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

            viewModel.Name = "Ann";

            Assert.True(viewModel.Changed);
            Assert.False(viewModel.IsError);
            Assert.Equal(new[] { "ErrorMessage", "Name" }, raised);
            viewModel.OnAppearing();
            Assert.False(viewModel.Changed);
        }

        [Fact]
        public async Task Navigation_IsLoggedUnderTheScreenName()
        {
            var viewModel = new OrdersViewModel();
            viewModel.Initialize(new NavigationParameters());
            viewModel.OnNavigatedTo(new NavigationParameters());

            // This polls the logs until two entries name Orders followed by an Exiting field.
            Assert.True(await TestApp.WaitFor(async () => (await TestApp.LoggedTexts()).FindAll(t => t.Contains("\"ViewName\":\"Orders\",\"Exiting\"")).Count == 2));
            // CurrentViewModels holds the view model after navigation, and Destroy removes it.
            Assert.Contains(viewModel, BasePageViewModel.CurrentViewModels);
            viewModel.Destroy();
            Assert.DoesNotContain(viewModel, BasePageViewModel.CurrentViewModels);
        }

        [Fact]
        public void Page_ForwardsAppearingAndDisappearingToItsViewModel()
        {
            var viewModel = new TestViewModel();
            var page = new TestPage { BindingContext = viewModel };

            page.SendAppearing();
            page.SendDisappearing();
            // Setting IsDisappearing to true forwards a second disappearance, so the expected
            // count is 2.
            page.IsDisappearing = true;
            page.DisableNavigationBar();
            page.Destroy();
            page.Destroy();

            Assert.Equal(1, viewModel.Appeared);
            Assert.Equal(2, viewModel.Disappeared);
            Assert.False(NavigationPage.GetHasNavigationBar(page));
            Assert.Equal(1, page.Destroyed);
            // The page's AutomationId is expected to equal its class name.
            Assert.Equal(nameof(TestPage), page.AutomationId);
        }
    }
}
