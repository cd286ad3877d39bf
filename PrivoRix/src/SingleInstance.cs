namespace PrivoRix;

/// <summary>
/// Uma instância por sessão do usuário: um mutex com nome marca quem chegou primeiro, e um evento
/// com nome acorda essa instância quando outra é aberta.
/// </summary>
public sealed class SingleInstance
{
    // "Local\" scopes both names to the user's session.
    private const string Name = @"Local\PrivoRix.Agent";

    /// <summary>Held, never released, for as long as the process lives.</summary>
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _signal = new(false, EventResetMode.AutoReset, Name + ".Signal");

    public SingleInstance()
    {
        _mutex = new Mutex(true, Name, out var created);
        IsFirst = created;
    }

    public bool IsFirst { get; }

    /// <summary>Wakes the running instance; a signal sent before it listens waits for it.</summary>
    public void Signal() => _signal.Set();

    /// <summary>Calls back, on a background thread, once for each signal.</summary>
    public void Listen(Action callback) =>
        new Thread(() => { while (_signal.WaitOne()) callback(); }) { IsBackground = true, Name = "PrivoRix.Signal" }.Start();
}
