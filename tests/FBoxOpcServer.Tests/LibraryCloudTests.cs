/*
 * Runs the cloud client classes against local HTTP and SignalR servers on ports 5080 to 5082,
 * signing in as operator. The tests cover TokenManager's sign-in, renewal and password fallback,
 * and the accessors' single retry with a fresh token after a refused one. They also cover the
 * SignalR clients' events, reconnects and state messages. CloudControl pushes hub messages and
 * drops connections from the server side.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using FBoxDataServer;
using FBoxDataServer.CustomerException;
using FBoxDataServer.Entity;
using FBoxDataServer.FBoxArgs;
using FBoxDataServer.Services;
using Xunit;

namespace FBoxOpcServer.Tests
{
    /// <summary>
    /// This class shares the Program collection, so no other test in that collection runs at the
    /// same time.
    /// </summary>
    [Collection("Program")]
    public class LibraryCloudTests
    {
        [Fact]
        public void TokenManager_signs_in_renews_falls_back_to_the_password_and_fails_when_both_are_refused()
        {
            var provider = new DefaultCredentialProvider("tests", "operator", "secret");
            var tokens = new TokenManager(provider);

            // There is no saved token yet, so this call signs in. The next call answers the same
            // cached string instance.
            var first = tokens.GetToken();
            Assert.StartsWith("at-", first);
            Assert.Same(first, tokens.GetToken());

            // In refresh-token mode, passing the current token asks for a renewal. The result is a
            // new access token and a new refresh token, and the mode is kept.
            provider.LoginType = LoginType.RefreshTokenLogin;
            var refreshToken = provider.GetRefreshToken();
            var renewed = tokens.GetToken(first);
            Assert.NotEqual(first, renewed);
            Assert.NotEqual(refreshToken, provider.GetRefreshToken());
            Assert.Equal(LoginType.RefreshTokenLogin, provider.GetLoginType());

            // An unknown refresh token is refused, so the manager falls back to the password and
            // switches the mode to UserLogin.
            provider.SetRefreshToken("unknown");
            var byPassword = tokens.GetToken(renewed);
            Assert.NotEqual(renewed, byPassword);
            Assert.Equal(LoginType.UserLogin, provider.GetLoginType());

            // With both the refresh token and the password refused, GetToken throws
            // LoginFailedException with the message 用户名密码无效.
            provider.SetRefreshToken("unknown");
            provider.Password = "wrong";
            Assert.Equal("用户名密码无效", Assert.Throws<LoginFailedException>(() => tokens.GetToken(byPassword)).Message);

            // Clearing the saved token also drops the provider's refresh token.
            tokens.ClearSavedToken();
            Assert.Null(provider.GetRefreshToken());
        }

        [Fact]
        public void A_refused_token_is_cleared_and_the_call_succeeds_with_a_new_one()
        {
            var provider = new DefaultCredentialProvider("tests", "operator", "secret");
            var tokens = new TokenManager(provider);
            tokens.GetToken();
            var helper = new BoxProcessHelper();

            // Each accessor starts from a token the server refuses. The call still succeeds, and
            // afterwards the manager holds a new at- token.
            tokens.AccessToken = "at-revoked";
            var box = new BoxServerAccessor(tokens, "http://127.0.0.1:5081/", "tests", new LogManager(), "at-revoked");
            var points = box.CallServer(helper.GetDmonByBoxId, new GetDmonByBoxIdArgs { BoxId = 101 }).Result;
            Assert.Contains("\"uid\":100101", points.Content.ReadAsStringAsync().Result);
            Assert.NotEqual("at-revoked", tokens.AccessToken);
            Assert.StartsWith("at-", tokens.AccessToken);

            tokens.AccessToken = "at-revoked";
            var main = new MainBoxServerAccessor(tokens, "http://127.0.0.1:5080/", new LogManager(), "at-revoked");
            Assert.Equal(HttpStatusCode.OK, main.CallServer(helper.GetBoxGroup, new GetBoxGroupArgs()).Result.StatusCode);

            tokens.AccessToken = "at-revoked";
            var app = new AppServerAccessor(tokens, provider);
            var group = app.CallMainServer((http, args) => http.GetAsync("api/boxs/group/2"), new object[0]).Result;
            Assert.Contains("\"alias\":\"Pump\"", group.Content.ReadAsStringAsync().Result);
            // The box server on port 5082 fails this request. The error arrives through the task
            // as an AggregateException whose inner message is API请求失败！.
            var reply = app.CallBoxServer((http, args) => helper.StartDmonOnBox(http, new StartDmonOnBoxArgs { BoxId = 999 }), new object[] { "http://127.0.0.1:5082/" });
            Assert.Equal("API请求失败！", Assert.Throws<AggregateException>(() => reply.Result).InnerException.Message);

            // A server that keeps refusing ends the call after one retry with a new token.
            Func<HttpClient, object, Task<HttpResponseMessage>> refused = (http, args) =>
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "api/boxs/group/2");
                // The header is forced on every attempt, so the renewed token is never sent and
                // the retry is refused too.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "at-revoked");
                return http.SendAsync(request);
            };
            // Wait throws only once the task has ended faulted. If the task were still running
            // after 15 seconds, Wait would answer false and Assert.Throws would fail.
            Assert.Throws<AggregateException>(() => app.CallMainServer((http, args) => refused(http, args), new object[0]).Wait(15000));
            Assert.Throws<AggregateException>(() => app.CallBoxServer((http, args) => refused(http, args), new object[] { "http://127.0.0.1:5082/" }).Wait(15000));
            var refusedBox = box.CallServer(refused, null);
            // The box accessor ends the refused call as canceled. Waiting on the handle avoids the
            // exception that Wait throws for a canceled task.
            Assert.True(((IAsyncResult)refusedBox).AsyncWaitHandle.WaitOne(15000));
            Assert.True(refusedBox.IsCanceled);
        }

        [Fact]
        public void BoxServerSignalrClient_raises_the_pushed_messages_and_connects_again_after_a_close()
        {
            var tokens = new TokenManager(new DefaultCredentialProvider("tests", "operator", "secret"));
            tokens.GetToken();
            // Each event feeds a blocking collection, so the test can wait on events raised from
            // the client's own threads.
            var client = new BoxServerSignalrClient("http://127.0.0.1:5080/", tokens, "tests");
            var initialized = new BlockingCollection<string>();
            var readings = new BlockingCollection<UpdateMonitorValueArgs>();
            var states = new BlockingCollection<IList<BoxConnectionStateItem>>();
            var disconnected = new BlockingCollection<string>();
            client.ServerInitialzeEvent += initialized.Add;
            client.DMonUpdateValueEvent += readings.Add;
            client.BoxConnectionStateChangeEvent += states.Add;
            client.SignalRDisconnectEvent += disconnected.Add;
            client.StartConnection();

            // The initialize event carries the server URL once the client is connected.
            Assert.True(initialized.TryTake(out var url, 20000));
            Assert.Equal("http://127.0.0.1:5080/", url);

            // The arguments are session id 3, two readings and box id 102. Status 0 maps to Normal
            // and status 2 to Timeout, and the second reading's value is null.
            CloudControl.Push(5080, "BoxServerSignalrHub", "GetMonitorState", 3, new[] { new { DMonUid = 100201, Value = "8", Status = 0 }, new { DMonUid = 100202, Value = (string)null, Status = 2 } }, 102);
            Assert.True(readings.TryTake(out var pushed, 10000));
            Assert.Equal(102, pushed.BoxId);
            Assert.Equal(3, pushed.BoxSessionId);
            Assert.Equal(new[] { DMonStatus.Normal, DMonStatus.Timeout }, pushed.DMonList.Select(m => m.Status).ToArray());
            Assert.Equal("8", pushed.DMonList[0].Value);

            // State 3 arrives as BoxConnectionState.Disconnected.
            CloudControl.Push(5080, "BoxServerSignalrHub", "UpdateBoxConnectionState", new object[] { new[] { new { id = 102, state = 3 } } });
            Assert.True(states.TryTake(out var changed, 10000), "box state");
            Assert.Equal(BoxConnectionState.Disconnected, changed.Single().NewState);

            Assert.Empty(disconnected);
            // Dropping the connection from the server side raises the disconnect event with the
            // URL. A second initialize event then shows that the client connected again.
            Assert.True(CloudControl.Drop(5080) >= 1);
            Assert.True(disconnected.TryTake(out var dropped, 20000), "closed");
            Assert.Equal("http://127.0.0.1:5080/", dropped);
            Assert.True(initialized.TryTake(out _, 20000));
        }

        [Fact]
        public void MainServiceSignalrClient_reports_its_connection_state()
        {
            var tokens = new TokenManager(new DefaultCredentialProvider("tests", "operator", "secret"));
            var client = new MainServiceSignalrClient("http://127.0.0.1:5080/", tokens);
            var messages = new BlockingCollection<string>();
            client.SignalRMessageEvent += args => messages.Add(args.Message);
            // Initialize is called before StartConnection.
            client.Initialize();
            client.StartConnection();

            string message = null;
            // Messages are taken one at a time and discarded until one ends with new：已连接, or until
            // 20 seconds pass.
            Assert.True(CloudControl.WaitUntil(() => messages.TryTake(out message, 100) && message.EndsWith("new：已连接")));
            client.Stop();
        }
    }
}
