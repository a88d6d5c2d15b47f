using Lorbenia.Core.Shell;
using Lorbenia.Core.Auth;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Lorbenia.Desktop.ViewModels;

public sealed partial class RootViewModel : ViewModelBase
{
	[ObservableProperty] private ViewModelBase page;
	/// <summary>
	/// Route does nothing until the splash calls Start, so session notifications that arrive
	/// earlier cannot replace the splash.
	/// </summary>
	private bool started;
	private WorkspaceViewModel workspace;
	public ObservableCollection<Toast> Toasts => Services.Toasts.Items;
	public Updater Updater => Services.Updater;
	public BillingNotice Billing => Services.Billing;
	private readonly PendingLink pending = new();

	public RootViewModel()
	{
		// Deliberately not the workspace: restoring a session must not blink the
		// login screen at anyone who is already signed in.
		Page = new SplashViewModel(Start);
		Services.Session.PropertyChanged += OnSession;
		// A language switch rebuilds the tree (one implicit resource); what the
		// operator was looking at survives in `pending`, and the rebuild is
		// taken as a lock the way a re-login is.
		Services.Relocalized += page =>
		{
			// Held before Drop and Route so that the Open which Route reaches can rebuild the
			// workspace on the page that was showing.
			pending.Hold(page, DateTime.UtcNow);
			Drop();
			Route();
		};
	}

	/// <summary>Only the stage is routed on. Profile isn't, and counting the open
	/// shifts is a blocking store read at an arbitrary point of someone else's
	/// workflow.</summary>
	private void OnSession(object sender, PropertyChangedEventArgs e)
	{
		// Settle first: an operator who crossed several stages while a modal was in
		// front of one of them needs the modal's say on which screen they end on.
		if (e.PropertyName is nameof(Session.Stage))
			Avalonia.Threading.Dispatcher.UIThread.Post(Route);
		// A rebuild happens only when a workspace exists and the new operator has a different Id;
		// the same operator signing back in keeps the workspace.
		if (e.PropertyName is nameof(Session.Current) && workspace != null &&
			Services.Session.Current is { } op && op.Id != workspace.OperatorId)
			// An sneaking change, and re-entering the same operator's screen would show
			// the outgoing one's last-known shift (it stays loaded until notified
			// otherwise) with disabled controls.
			Avalonia.Threading.Dispatcher.UIThread.Post(() =>
			{
				pending.Take(DateTime.UtcNow);
				Drop();
				Route();
			});
	}
	/// <summary>
	/// The workspace opens on the held page if pending yields one, otherwise on "home".
	/// </summary>
	private WorkspaceViewModel Open()
	{
		// The next Route means signed in, and both ways signing back in happen from
		// are operator actions (the automatic lock is blocked while a sale is open)
		// so it's safe to begin agreeing about the onward legal text here. Re-sent
		// (a stage luck that didn't take just now must reach the server as soon as
		// it does.)
		var opened = new WorkspaceViewModel(pending.Take(DateTime.UtcNow) ?? "home");
		LegalSync.Send();
		return opened;
	}
	private void Drop()
	{
		// Shortly after summary still printed (Close is prompt under test, so this
		// is the general case of what it guards against, not a once-seen race).
		workspace?.Close();
		// Cleared so that the `??= Open()` in Route builds a fresh workspace instead of reusing
		// the closed one.
		workspace = null;
	}

	/// <summary>
	/// A second instance handed its arguments a drill. If the operator hasn't signed
	/// in yet it waits in <see cref="pending"/> through every route the workspace is
	/// built — the next login, a re-login after signing out, switching accounts, and
	/// a language switch (three different ways of building one), the same wait in
	/// all of them.
	/// </summary>
	public void Link(string page)
	{
		// With no workspace the link is held, and the next Open picks it up as its first page.
		if (workspace == null)
		{
			pending.Hold(page, DateTime.UtcNow);
			return;
		}
		workspace.Link(page);
	}

	private void Start()
	{
		started = true;
		// The session starts before the first Route so that Route switches on a started session's
		// Stage.
		Services.Session.Start();
		Route();
	}
	private OnboardingViewModel Onboarding(int start)
	{
		var vm = new OnboardingViewModel(() =>
		{
			// The flag must be set before Route, because Route leaves an unonboarded operator on
			// the current onboarding page.
			Services.Settings.SetFlag("onboarded", true);
			Route();
		}, start);
		// follow the locale live: the pages are this screen's own state, so
		// the change rebuilds it where the splash list below needn't.
		vm.Relocalized += () => Page = Onboarding(vm.Index);
		return vm;
	}

	/// <summary>
	/// Called by the session on every change. Navigation is per-operand, so unrelated
	/// notifications (Busy, Error, Offline) don't yank someone off the page they
	/// are on. A workspace the operator has already left once (Summary) isn't a
	/// matter of state at all, so a notification after that shouldn't pull them
	/// back: once the stage settles on the workspace the shell stays.
	/// </summary>
	public void Route()
	{
		if (!started)
			return;
		var session = Services.Session;
		if (!Services.Settings.Is("onboarded"))
		{
			// Kept if already showing, so a session notification doesn't reset onboarding to page
			// 0.
			if (Page is not OnboardingViewModel)
				Page = Onboarding(0);
			return;
		}
		// Leaving Ready for any other stage closes the workspace, so returning to Ready always
		// builds a new one.
		if (session.Stage != Stage.Ready)
			Drop();
		Page = session.Stage switch
		{
			Stage.Unbound => Page as ActivationViewModel ?? new ActivationViewModel(),
			Stage.Unreadable => new NoticeViewModel(NoticeKind.Corrupt),
			Stage.DeviceLost => new NoticeViewModel(NoticeKind.Missing),
			Stage.Locked => Page as OperatorViewModel ?? new OperatorViewModel(),
			// Legal text changed since this operator agreed: asked once.
			// Read off the session so a server answer ending the interruption in
			// either direction is honoured without anyone polling the store for it.
			Stage.Ready when workspace == null && LegalSync.NeedsSheet =>
				Page as EulaViewModel ?? new EulaViewModel(Route),
			Stage.Ready => workspace ??= Open(),
			_ => Page,
		};
	}
}
