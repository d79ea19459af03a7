/*
 * Decides whether device writes may start and lets an update wait until running writes finish. A
 * write needs the build flag, no safety disarm and no update suspension, plus a lease from the
 * connection gate when one is given. Each admitted write holds a lease; disposing it lowers the
 * active count, and when the count reaches zero a pending update waiter is completed.
 */
using dorvefen.hydra_connect.Agent.Configuration;

namespace dorvefen.hydra_connect.Agent.WireView;

public sealed class WireViewWriteGate
{
    private readonly WireViewConnectionGate? _connection;
    private readonly object _sync = new();
    private bool _disabledBySafetyFault;
    private bool _suspendedForUpdate;
    private int _activeOperations;
    private TaskCompletionSource? _idleWaiter;

    public WireViewWriteGate(WireViewConnectionGate? connection = null) => _connection = connection;

    public bool IsArmed
    {
        get
        {
            // Without a connection gate, the device counts as connected.
            lock (_sync) return AgentBuild.WireViewWritesEnabled && !_disabledBySafetyFault && !_suspendedForUpdate && (_connection?.IsConnected ?? true);
        }
    }

    public void Disarm()
    {
        // Nothing in this class clears this flag, so the disarm lasts for the gate's lifetime.
        lock (_sync) _disabledBySafetyFault = true;
    }

    internal bool MatchesConnection(WireViewBindingState binding) => _connection?.Matches(binding) ?? true;

    public IDisposable? TryEnterOperation()
    {
        lock (_sync)
        {
            if (!AgentBuild.WireViewWritesEnabled || _disabledBySafetyFault || _suspendedForUpdate) return null;
            var connectionLease = _connection?.TryEnterOperation();
            if (_connection is not null && connectionLease is null) return null;
            _activeOperations++;
            return new OperationLease(this, connectionLease);
        }
    }

    /// <summary>
    /// The flag is set before the count is checked, so no new write gets in while waiting.
    /// Concurrent callers share one waiter. Cancellation ends only the wait; the suspension stays
    /// until ResumeAfterUpdateFailure.
    /// </summary>
    public Task SuspendForUpdateAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            _suspendedForUpdate = true;
            if (_activeOperations == 0) return Task.CompletedTask;
            _idleWaiter ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return _idleWaiter.Task.WaitAsync(cancellationToken);
        }
    }

    public void ResumeAfterUpdateFailure()
    {
        lock (_sync) _suspendedForUpdate = false;
    }

    private void ExitOperation()
    {
        TaskCompletionSource? waiter = null;
        lock (_sync)
        {
            if (_activeOperations <= 0) return;
            _activeOperations--;
            if (_activeOperations == 0)
            {
                waiter = _idleWaiter;
                _idleWaiter = null;
            }
        }
        // Completed outside the lock, and the asynchronous continuation option keeps the waiters'
        // code from running inside this call.
        waiter?.TrySetResult();
    }

    private sealed class OperationLease(WireViewWriteGate owner, IDisposable? connectionLease) : IDisposable
    {
        private WireViewWriteGate? _owner = owner;
        public void Dispose()
        {
            // The exchange makes repeated Dispose calls release the operation only once.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            owner.ExitOperation();
            connectionLease?.Dispose();
        }
    }
}
