/// <summary>
/// Callback invoked each time the sync timer elapses.
/// </summary>
/// <param name="state">Timer state.</param>
internal delegate void TimerCallback( object state );
