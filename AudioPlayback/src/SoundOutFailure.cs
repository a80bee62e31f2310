using System;

internal sealed class SoundOutFailure
{
	private Exception cause;

	public SoundOutFailure(Exception cause)
	{
		this.cause = cause;
	}

	// Hands the failure to the UI thread. Kept out of the manage thread's own method, so that
	// method compiles without WPF (PresentationFramework) where WPF is missing.
	public void Dispatch()
	{
		System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback(Fail), null);
	}

	public object Fail(object state)
	{
		throw new AudioPlayback.CriticalError("Error in DSSoundOut", cause);
	}
}
