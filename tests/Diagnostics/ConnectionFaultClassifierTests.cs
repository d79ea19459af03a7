/*
 * Pins the fault domain and failure code that the classifier assigns to exceptions, HTTP statuses
 * and WebSocket close statuses. It covers maintenance, refused connections, server capacity and
 * closes where the server goes away.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using dorvefen.hydra_connect.Agent.Diagnostics;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Diagnostics;

public sealed class ConnectionFaultClassifierTests
{
    [Fact]
    public void GivesTheDocumentedDomainAndCode()
    {
        // The API client throws a maintenance 503 as an already classified fault; a plain 503 is a
        // server error. Both maintenance paths, HTTP and WebSocket, land in one domain.
        var maintenance = ConnectionFaultClassifier.Classify(new ClassifiedConnectionException(
            ConnectionFaultDomain.ServerResponse, "SERVER_MAINTENANCE", "Server maintenance is active."), "HTTP_VERSION");
        Assert.Equal((ConnectionFaultDomain.ServerResponse, "SERVER_MAINTENANCE"), (maintenance.FaultDomain, maintenance.FailureCode));
        var closed = ConnectionFaultClassifier.ClassifyWebSocketClose(WebSocketCloseStatus.EndpointUnavailable, "maintenance");
        Assert.Equal((maintenance.FaultDomain, maintenance.FailureCode), (closed.FaultDomain, closed.FailureCode));
        Assert.Equal("SERVER_HTTP_ERROR", ConnectionFaultClassifier.ClassifyHttpStatus(HttpStatusCode.ServiceUnavailable).FailureCode);

        // A SocketException wrapped inside an IOException is still found, giving
        // CONNECTION_REFUSED together with the native error code.
        var refused = ConnectionFaultClassifier.Classify(
            new IOException("connect", new SocketException((int)SocketError.ConnectionRefused)), "WEBSOCKET_CONNECT");
        Assert.Equal((ConnectionFaultDomain.ConnectorNetworkOrServer, "CONNECTION_REFUSED"), (refused.FaultDomain, refused.FailureCode));
        Assert.NotNull(refused.NativeErrorCode);
        // An HTTP connection error wrapping the same refusal is decided by the HTTP error first.
        Assert.Equal("NETWORK_TRANSPORT_FAILURE", ConnectionFaultClassifier.Classify(new HttpRequestException(
            HttpRequestError.ConnectionError, "connect", new SocketException((int)SocketError.ConnectionRefused)), "HTTP_VERSION").FailureCode);

        // WebSocketCloseStatus has no named member for 1013, so the number is cast. It is
        // classified as SERVER_CAPACITY and kept as the close status.
        var capacity = ConnectionFaultClassifier.ClassifyWebSocketClose((WebSocketCloseStatus)1013);
        Assert.Equal((ConnectionFaultDomain.ServerResponse, "SERVER_CAPACITY", 1013), (capacity.FaultDomain, capacity.FailureCode, capacity.WebSocketCloseStatus));
        // The reason "Maintenance" with a capital M gives SERVER_GOING_AWAY, while "maintenance"
        // gives the maintenance fault. So the reason text is matched case-sensitively.
        Assert.Equal("SERVER_GOING_AWAY", ConnectionFaultClassifier.ClassifyWebSocketClose(WebSocketCloseStatus.EndpointUnavailable, "Maintenance").FailureCode);
    }
}
