/*
 * Exercises HTTP parsing on both ends of a connection. On the client side, the real HttpConnection
 * runs over a SocketCommunication, and a raw TCP listener answers it with responses written in
 * deliberate pieces. On the server side, HttpRequestReader is fed partial requests and must buffer
 * them until they are whole. A last check covers how JsonRestConnectionFactory reorders
 * re-resolved addresses. In the client test, the order of the Get calls must match the order of
 * the canned responses, because both sides walk one kept-alive connection in step.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared.Communication.Rest.Factory;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Openssl;
using Xunit;

namespace Security.Tests.Http
{
    public class HttpParsingTests
    {
        /// <summary>
        /// The client's HttpConnection over a SocketCommunication, answered by a raw listener that writes each
        /// response in the pieces given (one request, one response, on one kept-alive connection).
        /// </summary>
        [Fact]
        public async Task ClientReadsResponsesSplitAcrossWritesAndTurnsErrorsIntoExceptions()
        {
            // Each inner array is one response, and each of its strings is a separate socket
            // write. Head, body, chunk sizes and even line breaks therefore reach the client in
            // different reads.
            var responses = new[]
            {
                new[] { "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 17\r\n\r\n", "{\"greeting\":", "\"hi\"}" },
                new[] { "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nHel", "lo\r\n7\r\n, world\r\n", "0\r\n\r\n" },
                new[] { "HTTP/1.1 401 Unauthorized\r\nContent-Length: 26\r\n\r\n{\"message\":\"bad password\"}" },
                new[] { "HTTP/1.1 303 See Other\r\nLocation: https://idp.example/sso?r=1\r\nContent-Length: 0\r\n\r\n" },
                // a non-ASCII header value, a read that starts inside the header with a line break, header names in lower case
                new[] { "HTTP/1.1 200 OK\r\nX-Site: Café\r\nContent-Length: 2\r\n\r\nhi" },
                new[] { "HTTP/1.1 200 OK", "\r\nContent-Length: 2\r\n\r\nhi" },
                new[] { "HTTP/1.1 200 OK\r\ncontent-length: 2\r\n\r\nhi" }
            };
            // Port 0 lets the system choose a free port, which is then read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            var server = Task.Run(() =>
            {
                using var socket = listener.AcceptSocket();
                // Only one connection is accepted, so every response must travel over that same
                // socket; a client that reconnected would get no answer.
                listener.Stop();
                var buffer = new byte[4096];
                foreach (var parts in responses)
                {
                    var request = "";
                    // The requests carry an empty body, so reading up to the blank line takes in
                    // the whole request before the reply is sent.
                    while (!request.Contains("\r\n\r\n"))
                    {
                        var read = socket.Receive(buffer);
                        // A zero-byte read means the client closed the connection, so the server
                        // task ends without sending the rest.
                        if (read == 0)
                        {
                            return;
                        }
                        request += Encoding.ASCII.GetString(buffer, 0, read);
                    }
                    Assert.StartsWith("GET /api HTTP/1.1", request);
                    Assert.Contains("Host: 127.0.0.1", request);
                    foreach (var part in parts)
                    {
                        socket.Send(Encoding.UTF8.GetBytes(part));
                        // The pause makes it likely that each part arrives in a separate read on
                        // the client.
                        Thread.Sleep(50);
                    }
                }
            });

            // The 10 is the connect timeout in seconds; the refused-port test relies on the same
            // argument with 1.
            var communication = new SocketCommunication(new Uri($"http://127.0.0.1:{port}"), 10, "test");
            communication.Connect();
            using var connection = new HttpConnection(communication, new HttpHostname("127.0.0.1"));
            HttpResponse Get() => connection.Request(HttpMethod.Get, new HttpUri("/api"), new HttpMimeType("application/json"),
                new byte[0], new HttpHeaderDictionary());

            var plain = Get();
            // The body is 17 bytes, matching Content-Length, and it arrives as 12 bytes plus 5
            // bytes in two writes.
            Assert.Equal((200, "{\"greeting\":\"hi\"}"), (plain.Code.Code, plain.Body));
            Assert.Equal("application/json", plain.Headers.Get("Content-Type"));
            // The chunked body is the chunks 5 "Hello" and 7 ", world", ended by the 0 chunk. The
            // "5" size line and its data are split across writes.
            Assert.Equal("Hello, world", Get().Body);
            // A 401 status surfaces as an exception carrying the status code, the reason phrase as
            // Message, and the 26-byte body.
            var unauthorized = Assert.Throws<HttpUnauthorizedException>(() => Get());
            Assert.Equal((401, "Unauthorized", "{\"message\":\"bad password\"}"), (unauthorized.StatusCode, unauthorized.Message, unauthorized.Body));
            // A 303 status surfaces as an exception that exposes the Location header.
            var seeOther = Assert.Throws<HttpSeeOtherException>(() => Get());
            Assert.Equal("https://idp.example/sso?r=1", seeOther.Location);
            // These three responses must all give "hi". The first has a UTF-8 header value where é
            // takes two bytes, the second is split right after the status line, and the third has
            // a lower-case content-length.
            Assert.Equal(new[] { "hi", "hi", "hi" }, new[] { Get().Body, Get().Body, Get().Body });
            // WaitAsync throws if the server task has not finished in time, and it rethrows any
            // failed assertion from the server side.
            await server.WaitAsync(TimeSpan.FromSeconds(30));
        }

        [Fact]
        public void ServerReaderWaitsForTheWholeRequestFedInPieces()
        {
            // One reader is used for every feed, so bytes left over from one request stay buffered
            // for the next.
            var reader = new HttpRequestReader();
            HttpRequest Feed(string text) => reader.FeedData(Encoding.UTF8.GetBytes(text));

            // Null means the request is not complete yet; here the header has not reached its
            // blank line.
            Assert.Null(Feed("POST /saml HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/x-www-form-urlencoded\r\n"));
            // The header is now complete, but none of the 22 body bytes have arrived, so the
            // reader still waits.
            Assert.Null(Feed("Content-Length: 22\r\n\r\n"));
            Assert.Null(Feed("SAMLResponse="));
            // "SAMLResponse=" (13 bytes) plus "abc%3D%3D" (9 bytes) makes 22, so this feed
            // completes the body. The body is returned without URL decoding.
            var post = Feed("abc%3D%3D");
            Assert.Equal((HttpMethod.Post, "/saml", "SAMLResponse=abc%3D%3D"), (post.Method, post.Path.Uri, post.Body));
            Assert.Equal("application/x-www-form-urlencoded", post.Headers.Get("Content-Type"));

            Assert.Null(Feed("GET /saml/ HTTP/1.1\r\nHost: 127.0.0.1"));
            // Without a Content-Length, the request completes at the blank line with an empty
            // body.
            var get = Feed("\r\n\r\n");
            Assert.Equal((HttpMethod.Get, "/saml/", ""), (get.Method, get.Path.Uri, get.Body));

            // a non-ASCII path: the header ends at its byte length, so the body and the next request stay whole
            post = Feed("POST /café HTTP/1.1\r\nContent-Length: 3\r\n\r\nabcGET /saml HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            // Only the 3 bytes "abc" belong to this body, and the following GET request stays
            // buffered.
            Assert.Equal(("/café", "abc"), (post.Path.Uri, post.Body));
            // Feeding no new bytes returns the GET that was already buffered by the previous feed.
            Assert.Equal("/saml", Feed("").Path.Uri);

            // a negative or oversized Content-Length is refused, not waited for
            foreach (var length in new[] { "-1", "2000000000" })
            {
                // A fresh reader isolates each case. The bad length throws as soon as the header
                // is complete, instead of the reader returning null and waiting for a body.
                Assert.Throws<ArgumentException>(() =>
                    new HttpRequestReader().FeedData(Encoding.UTF8.GetBytes($"POST /saml HTTP/1.1\r\nContent-Length: {length}\r\n\r\n")));
            }
        }

        [Fact]
        public void ReResolvedAddressesPutThePreviousAddressFirst()
        {
            var addresses = new[] { IPAddress.Parse("10.0.0.1"), IPAddress.Parse("10.0.0.2"), IPAddress.Parse("10.0.0.3") };
            // The array is reordered in place: the preferred address moves to the front, and the
            // others keep their relative order, 1 then 2.
            JsonRestConnectionFactory.PrioritizePreferredIp(IPAddress.Parse("10.0.0.3"), addresses);
            Assert.Equal(new[] { "10.0.0.3", "10.0.0.1", "10.0.0.2" }, Array.ConvertAll(addresses, address => address.ToString()));
        }
    }
}
