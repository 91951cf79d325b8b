/*
 * Holds a single toast's visibility, text and kind, with changes applied on the UI thread.
 * Success, info and detached toasts hide after 4 seconds, while errors stay until Dismiss is
 * called.
 */
using System;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Fennefen.Gui.ViewModels;

public sealed partial class ToastViewModel : ObservableObject
{
	[ObservableProperty]
	private bool _isVisible;

	[ObservableProperty]
	private string _message = "";

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsSuccess))]
	[NotifyPropertyChangedFor(nameof(IsError))]
	[NotifyPropertyChangedFor(nameof(IsInfo))]
	[NotifyPropertyChangedFor(nameof(IsDetached))]
	private ToastKind _kind = ToastKind.Info;

	private DispatcherTimer? _timer;
	/// <summary>
	/// Generation counter raised by every Show and Dismiss. A timer only dismisses if no newer
	/// toast or dismissal has happened since it was armed.
	/// </summary>
	private long _gen;
	public bool IsSuccess => Kind == ToastKind.Success;
	public bool IsError => Kind == ToastKind.Error;
	public bool IsInfo => Kind == ToastKind.Info;
	public bool IsDetached => Kind == ToastKind.Detached;


	public void ShowSuccess(string text) => Show(text, ToastKind.Success, autoDismiss: true);


	public void ShowInfo(string text) => Show(text, ToastKind.Info, autoDismiss: true);


	public void ShowDetached(string text) => Show(text, ToastKind.Detached, autoDismiss: true);


	public void ShowError(string text) => Show(text, ToastKind.Error, autoDismiss: false);


	public void Dismiss() => Dispatcher.UIThread.Post(() =>
	{
		_timer?.Stop();
		_timer = null;
		System.Threading.Interlocked.Increment(ref _gen);
		Message = "";
		IsVisible = false;
	});

	private void Show(string text, ToastKind kind, bool autoDismiss)
	{
		// Empty text is ignored and leaves any current toast in place.
		if (string.IsNullOrEmpty(text)) return;
		// Raised on the calling thread before posting, so the timer's captured generation reflects
		// the order of calls.
		long myGen = System.Threading.Interlocked.Increment(ref _gen);
		Dispatcher.UIThread.Post(() =>
		{
			_timer?.Stop();
			_timer = null;
			Kind = kind;
			Message = text;
			IsVisible = true;
			if (autoDismiss)
			{
				_timer = new DispatcherTimer(
					TimeSpan.FromMilliseconds(4000),
					DispatcherPriority.Background,
					(_, __) =>
					{
						if (System.Threading.Interlocked.Read(ref _gen) != myGen) return;
						Dismiss();
					});
				_timer.Start();
			}
		});
	}
}
