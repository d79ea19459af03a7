/*
 * Turns exceptions, WebSocket close statuses and HTTP status codes into a ConnectionFailure record
 * that pairs a fault domain with a fixed failure code and any numeric detail that is available.
 * Classify runs the exception and its inner-exception chain through an ordered list of checks. It
 * hands status-bearing HTTP errors to ClassifyHttpStatus and socket errors to
 * GetSocketFailureCode. Code that has already decided the cause can throw
 * ClassifiedConnectionException, which Classify reports unchanged. The phase string matters only
 * for IOException, where it decides between a network failure and a local one, and no state is
 * kept between calls.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;

namespace dorvefen.hydra_connect.Agent.Diagnostics;

/// <summary>
/// The three numeric fields stay null unless the source carried that detail. ExceptionType holds
/// the outermost exception's type name, not the type of the inner exception that decided the code.
/// </summary>
public sealed record ConnectionFailure(
    ConnectionFaultDomain FaultDomain,
    string FailureCode,
    int? HttpStatus = null,
    int? NativeErrorCode = null,
    int? WebSocketCloseStatus = null,
    string? ExceptionType = null)
{
    /// <summary>
    /// Records compare by value, so any failure built with the None domain and the "NONE" code is
    /// equal to this instance.
    /// </summary>
    public static ConnectionFailure None { get; } = new(
        ConnectionFaultDomain.None,
        "NONE");
}

/// <summary>
/// Carries an already decided domain and code through exception flow, so Classify reports them as
/// given instead of inferring them from the exception type.
/// </summary>
public sealed class ClassifiedConnectionException : Exception
{
    /// <summary>
    /// safeMessage becomes Exception.Message. innerException stays on the chain, but Classify never
    /// looks at it once this type is the outermost exception.
    /// </summary>
    public ClassifiedConnectionException(
        ConnectionFaultDomain faultDomain,
        string failureCode,
        string safeMessage,
        Exception? innerException = null,
        WebSocketCloseStatus? closeStatus = null)
        : base(safeMessage, innerException)
    {
        FaultDomain = faultDomain;
        FailureCode = failureCode;
        CloseStatus = closeStatus;
    }

    public ConnectionFaultDomain FaultDomain { get; }
    public string FailureCode { get; }
    public WebSocketCloseStatus? CloseStatus { get; }
}

public static class ConnectionFaultClassifier
{
    /// <summary>
    /// The first check that matches wins, so reordering the blocks changes results. For example, an
    /// HttpRequestException with ConnectionError that wraps a SocketException with
    /// ConnectionRefused yields NETWORK_TRANSPORT_FAILURE. CONNECTION_REFUSED comes out only when
    /// the HttpRequestError switch yields null.
    /// </summary>
    public static ConnectionFailure Classify(
        Exception exception,
        string phase,
        bool cancellationRequested = false)
    {
        // Only the outermost exception is tested, so a ClassifiedConnectionException wrapped
        // inside another exception goes through the generic rules below.
        if (exception is ClassifiedConnectionException classified)
        {
            return new ConnectionFailure(
                classified.FaultDomain,
                classified.FailureCode,
                WebSocketCloseStatus: classified.CloseStatus is null
                    ? null
                    : (int)classified.CloseStatus.Value,
                ExceptionType: classified.GetType().Name);
        }

        // The chain is built once because several later checks each scan it, outermost first.
        var exceptions = Enumerate(exception).ToArray();
        // A status-carrying HttpRequestException anywhere in the chain beats every later check, so
        // a 401 is reported as an HTTP rejection even when a transport error is also nested.
        var statusException = exceptions
            .OfType<HttpRequestException>()
            .FirstOrDefault(item => item.StatusCode is not null);
        if (statusException?.StatusCode is { } status)
            return ClassifyHttpStatus(status, exception.GetType().Name);

        // Only the first HttpRequestException is inspected. HttpRequestError values not listed
        // below give null and fall through to the generic checks.
        var httpException = exceptions.OfType<HttpRequestException>().FirstOrDefault();
        if (httpException is not null)
        {
            var failure = httpException.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => new ConnectionFailure(
                    ConnectionFaultDomain.ConnectorNetworkOrServer,
                    "DNS_FAILURE",
                    ExceptionType: exception.GetType().Name),

                HttpRequestError.SecureConnectionError => new ConnectionFailure(
                    ConnectionFaultDomain.ConnectorNetworkOrServer,
                    "TLS_FAILURE",
                    ExceptionType: exception.GetType().Name),

                HttpRequestError.HttpProtocolError or
                HttpRequestError.InvalidResponse => new ConnectionFailure(
                    ConnectionFaultDomain.ServerResponse,
                    "INVALID_SERVER_RESPONSE",
                    ExceptionType: exception.GetType().Name),

                HttpRequestError.UserAuthenticationError => new ConnectionFailure(
                    ConnectionFaultDomain.LocalAgentOrUser,
                    "AUTHENTICATION_REJECTED",
                    ExceptionType: exception.GetType().Name),

                HttpRequestError.ConnectionError or
                HttpRequestError.ProxyTunnelError or
                HttpRequestError.ResponseEnded => new ConnectionFailure(
                    ConnectionFaultDomain.ConnectorNetworkOrServer,
                    "NETWORK_TRANSPORT_FAILURE",
                    ExceptionType: exception.GetType().Name),

                _ => null
            };

            if (failure is not null) return failure;
        }

        // Cancellation counts as no fault only when the caller says it asked for it; without the
        // flag the same exception becomes NETWORK_TIMEOUT below. This check and the timeout check
        // test only the outermost exception.
        if (cancellationRequested && exception is OperationCanceledException)
        {
            return new ConnectionFailure(
                ConnectionFaultDomain.None,
                "OPERATION_CANCELLED",
                ExceptionType: exception.GetType().Name);
        }

        if (exception is OperationCanceledException or TimeoutException)
        {
            return new ConnectionFailure(
                ConnectionFaultDomain.ConnectorNetworkOrServer,
                "NETWORK_TIMEOUT",
                ExceptionType: exception.GetType().Name);
        }

        // The whole chain is searched, so an AuthenticationException under an IOException is
        // reported as TLS_FAILURE before the IOException rules are reached.
        if (exceptions.Any(value => value is System.Security.Authentication.AuthenticationException))
        {
            return new ConnectionFailure(
                ConnectionFaultDomain.ConnectorNetworkOrServer,
                "TLS_FAILURE",
                ExceptionType: exception.GetType().Name);
        }

        // The NativeErrorCode is kept so that platform errors can still be told apart when the
        // mapped code is the generic SOCKET_FAILURE.
        var socketException = exceptions.OfType<SocketException>().FirstOrDefault();
        if (socketException is not null)
        {
            return new ConnectionFailure(
                ConnectionFaultDomain.ConnectorNetworkOrServer,
                GetSocketFailureCode(socketException.SocketErrorCode),
                NativeErrorCode: socketException.NativeErrorCode,
                ExceptionType: exception.GetType().Name);
        }

        var webSocketException = exceptions
            .OfType<WebSocketException>()
            .FirstOrDefault();
        if (webSocketException is not null)
        {
            return new ConnectionFailure(
                ConnectionFaultDomain.ConnectorNetworkOrServer,
                "WEBSOCKET_TRANSPORT_FAILURE",
                NativeErrorCode: webSocketException.NativeErrorCode,
                ExceptionType: exception.GetType().Name);
        }

        // A top-level HttpRequestException reaches this point only if its error was unmapped and
        // nothing more specific is nested. An IOException counts as network only during a network
        // phase: a phase of "HTTP_SEND" gives NETWORK_TRANSPORT_FAILURE, while "CONFIG_LOAD" falls
        // through to LOCAL_IO_FAILURE.
        if (exception is HttpRequestException ||
            exception is IOException && IsNetworkPhase(phase))
        {
            return new ConnectionFailure(
                ConnectionFaultDomain.ConnectorNetworkOrServer,
                "NETWORK_TRANSPORT_FAILURE",
                ExceptionType: exception.GetType().Name);
        }

        if (exception is IOException)
        {
            return new ConnectionFailure(
                ConnectionFaultDomain.LocalAgentOrUser,
                "LOCAL_IO_FAILURE",
                ExceptionType: exception.GetType().Name);
        }

        if (exception is ArgumentException)
        {
            return new ConnectionFailure(
                ConnectionFaultDomain.LocalAgentOrUser,
                "INVALID_CLIENT_CONFIGURATION",
                ExceptionType: exception.GetType().Name);
        }

        // ObjectDisposedException derives from InvalidOperationException, so using a disposed
        // object is also reported as INVALID_CLIENT_STATE.
        if (exception is InvalidOperationException)
        {
            return new ConnectionFailure(
                ConnectionFaultDomain.LocalAgentOrUser,
                "INVALID_CLIENT_STATE",
                ExceptionType: exception.GetType().Name);
        }

        if (exception is JsonException or InvalidDataException)
        {
            return new ConnectionFailure(
                ConnectionFaultDomain.ServerResponse,
                "INVALID_SERVER_RESPONSE",
                ExceptionType: exception.GetType().Name);
        }

        // Anything unmatched lands here, including a plain Exception.
        return new ConnectionFailure(
            ConnectionFaultDomain.LocalAgentOrUser,
            "UNEXPECTED_CLIENT_EXCEPTION",
            ExceptionType: exception.GetType().Name);
    }

    /// <summary>
    /// Every outcome is a failure; even NormalClosure maps to an unexpected-close code.
    /// </summary>
    public static ConnectionFailure ClassifyWebSocketClose(
        WebSocketCloseStatus? closeStatus,
        string? closeDescription = null)
    {
        // The numeric form goes into the result and lets the arms below match close codes that
        // have no named WebSocketCloseStatus member.
        int? numeric = closeStatus is null ? null : (int)closeStatus.Value;
        // The description must equal "maintenance" exactly, by ordinal and case-sensitive
        // comparison. "Maintenance", or a null description with the same status, falls through to
        // SERVER_GOING_AWAY.
        if (closeStatus == WebSocketCloseStatus.EndpointUnavailable &&
            string.Equals(closeDescription, "maintenance", StringComparison.Ordinal))
        {
            return new ConnectionFailure(
                ConnectionFaultDomain.ServerResponse,
                "SERVER_MAINTENANCE",
                WebSocketCloseStatus: numeric);
        }

        // Arms are tried from top to bottom. A null status gives WEBSOCKET_ABNORMAL_CLOSE with no
        // close code recorded. Named statuses without an arm, such as Empty or MandatoryExtension,
        // end in WEBSOCKET_CLOSE_UNCLASSIFIED.
        return closeStatus switch
        {
            WebSocketCloseStatus.NormalClosure => new ConnectionFailure(
                ConnectionFaultDomain.ServerRuntimeOrPolicy,
                "WEBSOCKET_NORMAL_CLOSE_UNEXPECTED",
                WebSocketCloseStatus: numeric),

            WebSocketCloseStatus.EndpointUnavailable => new ConnectionFailure(
                ConnectionFaultDomain.ServerRuntimeOrPolicy,
                "SERVER_GOING_AWAY",
                WebSocketCloseStatus: numeric),

            WebSocketCloseStatus.ProtocolError => new ConnectionFailure(
                ConnectionFaultDomain.LocalAgentOrUser,
                "CLIENT_PROTOCOL_REJECTED",
                WebSocketCloseStatus: numeric),

            WebSocketCloseStatus.InvalidMessageType => new ConnectionFailure(
                ConnectionFaultDomain.LocalAgentOrUser,
                "CLIENT_MESSAGE_TYPE_REJECTED",
                WebSocketCloseStatus: numeric),

            WebSocketCloseStatus.InvalidPayloadData => new ConnectionFailure(
                ConnectionFaultDomain.LocalAgentOrUser,
                "CLIENT_PAYLOAD_REJECTED",
                WebSocketCloseStatus: numeric),

            WebSocketCloseStatus.PolicyViolation => new ConnectionFailure(
                ConnectionFaultDomain.ServerRuntimeOrPolicy,
                "POLICY_REJECTED",
                WebSocketCloseStatus: numeric),

            WebSocketCloseStatus.MessageTooBig => new ConnectionFailure(
                ConnectionFaultDomain.LocalAgentOrUser,
                "CLIENT_MESSAGE_TOO_BIG",
                WebSocketCloseStatus: numeric),

            WebSocketCloseStatus.InternalServerError => new ConnectionFailure(
                ConnectionFaultDomain.ServerResponse,
                "SERVER_INTERNAL_ERROR",
                WebSocketCloseStatus: numeric),

            _ when numeric == 1013 => new ConnectionFailure(
                ConnectionFaultDomain.ServerResponse,
                "SERVER_CAPACITY",
                WebSocketCloseStatus: numeric),

            null => new ConnectionFailure(
                ConnectionFaultDomain.ConnectorNetworkOrServer,
                "WEBSOCKET_ABNORMAL_CLOSE",
                WebSocketCloseStatus: numeric),

            _ when numeric == 1006 => new ConnectionFailure(
                ConnectionFaultDomain.ConnectorNetworkOrServer,
                "WEBSOCKET_ABNORMAL_CLOSE",
                WebSocketCloseStatus: numeric),

            _ => new ConnectionFailure(
                ConnectionFaultDomain.ServerRuntimeOrPolicy,
                "WEBSOCKET_CLOSE_UNCLASSIFIED",
                WebSocketCloseStatus: numeric)
        };
    }

    /// <summary>
    /// A 503 gives SERVER_HTTP_ERROR under ServerResponse, and a 408 gives REQUEST_TIMEOUT under
    /// the network domain. A 429 gives RATE_LIMITED and a 400 gives REQUEST_REJECTED, both assigned
    /// to the local side.
    /// </summary>
    public static ConnectionFailure ClassifyHttpStatus(
        HttpStatusCode status,
        string? exceptionType = null)
    {
        var numeric = (int)status;
        // Every value from 500 up, including values with no named enum member, counts as a server
        // error before any specific code is checked.
        if (numeric >= 500)
        {
            return new ConnectionFailure(
                ConnectionFaultDomain.ServerResponse,
                "SERVER_HTTP_ERROR",
                HttpStatus: numeric,
                ExceptionType: exceptionType);
        }

        if (status == HttpStatusCode.RequestTimeout)
        {
            return new ConnectionFailure(
                ConnectionFaultDomain.ConnectorNetworkOrServer,
                "REQUEST_TIMEOUT",
                HttpStatus: numeric,
                ExceptionType: exceptionType);
        }

        // Every status below 500 other than 408 is assigned to the local agent or user. Unlisted
        // codes become REQUEST_REJECTED, even success or redirect codes if they are passed in.
        var code = status switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "AUTHENTICATION_REJECTED",
            HttpStatusCode.NotFound => "ENDPOINT_NOT_FOUND",
            HttpStatusCode.Conflict => "REGISTRATION_CONFLICT",
            HttpStatusCode.TooManyRequests => "RATE_LIMITED",
            HttpStatusCode.UpgradeRequired => "PROTOCOL_UPGRADE_REQUIRED",
            _ => "REQUEST_REJECTED"
        };

        return new ConnectionFailure(
            ConnectionFaultDomain.LocalAgentOrUser,
            code,
            HttpStatus: numeric,
            ExceptionType: exceptionType);
    }

    /// <summary>
    /// Sorts socket errors into coarse codes: HostNotFound gives DNS_FAILURE, ConnectionAborted
    /// gives CONNECTION_RESET, and an unlisted error such as AccessDenied gives SOCKET_FAILURE.
    /// </summary>
    private static string GetSocketFailureCode(SocketError error)
    {
        return error switch
        {
            SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => "DNS_FAILURE",
            SocketError.ConnectionRefused => "CONNECTION_REFUSED",
            SocketError.ConnectionReset or SocketError.ConnectionAborted => "CONNECTION_RESET",
            SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable => "NETWORK_UNREACHABLE",
            SocketError.TimedOut => "NETWORK_TIMEOUT",
            _ => "SOCKET_FAILURE"
        };
    }

    /// <summary>
    /// The checks are ordinal and case-sensitive, so "HTTP_CONNECT" and "WEBSOCKET_RECEIVE" match
    /// but "http_connect" does not. A null phase throws here, and this is reached only for a
    /// top-level IOException.
    /// </summary>
    private static bool IsNetworkPhase(string phase) =>
        phase.StartsWith("HTTP_", StringComparison.Ordinal) ||
        phase.StartsWith("WEBSOCKET_", StringComparison.Ordinal) ||
        phase == "CONNECTION_ATTEMPT";

    /// <summary>
    /// Yields the exception and then each InnerException in turn. It follows only InnerException,
    /// so for an AggregateException just the first inner exception's chain is visited.
    /// </summary>
    private static IEnumerable<Exception> Enumerate(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
            yield return current;
    }
}
