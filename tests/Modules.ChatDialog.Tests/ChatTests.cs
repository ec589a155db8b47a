// Chat: the client against the endpoint stand-in, the live Revit context and background collection
// through ChatModule, and the per-user storage of sessions, connection and simulation transcripts.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using ChatEndpoint;
using Newtonsoft.Json;
using telretia.Core;
using telretia.Modules.Chat;
using Xunit;

namespace Modules.ChatDialog.Tests
{
    public class ChatTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so TestHost.Initialize runs before every
        /// test.
        /// </summary>
        public ChatTests() { TestHost.Initialize(); }

        [Fact]
        public void ClientRefusesPlainHttpOffLoopbackAndReadsEveryReplyShape()
        {
            // IsValidUrl rejects plain http to example.com and any URL that carries user info,
            // while https and the local server's URL pass.
            Assert.False(ChatClient.IsValidUrl("http://example.com/chat"));
            Assert.False(ChatClient.IsValidUrl("https://user:pw@example.com/chat"));
            Assert.True(ChatClient.IsValidUrl("https://example.com/chat"));

            using (var server = new ChatEndpointServer("secret"))
            using (var http = new HttpClient())
            {
                Assert.True(ChatClient.IsValidUrl(server.Url()));
                // Each shape asks the server for a different reply layout. ParseResponse must pull
                // the same text out of every one: the message after the [USER MESSAGE] line,
                // echoed with the session id.
                foreach (string shape in new[] { "plain", "output", "text", "message", "response", "string", "array" })
                {
                    // The same request ChatClient.SendAsync sends once the licence gate is open.
                    var request = new HttpRequestMessage(HttpMethod.Post, server.Url(shape))
                    {
                        Content = new StringContent(JsonConvert.SerializeObject(new { message = "[USER MESSAGE]\nhello", sessionId = "s1" }), Encoding.UTF8, "application/json")
                    };
                    // The bearer must match the secret the server was built with.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "secret");
                    HttpResponseMessage response = http.SendAsync(request).Result;
                    string body = response.Content.ReadAsStringAsync().Result;
                    Assert.Equal("Echo (s1): hello", ChatClient.ParseResponse(body, response.Content.Headers.ContentType?.MediaType));
                }
            }

            // Without a JSON media type, the body comes back unchanged. Declared JSON that can't
            // be parsed or lacks a known field throws InvalidDataException, and so does a
            // two-string array even when no media type is given.
            Assert.Equal("{oops", ChatClient.ParseResponse("{oops", "text/plain"));
            Assert.Throws<InvalidDataException>(() => ChatClient.ParseResponse("{oops", "application/json"));
            Assert.Throws<InvalidDataException>(() => ChatClient.ParseResponse("{\"other\":\"x\"}", "application/json"));
            Assert.Throws<InvalidDataException>(() => ChatClient.ParseResponse("[\"a\",\"b\"]", null));
        }

        [Fact]
        public async Task SendingStaysBehindTheLicenceGate()
        {
            using (var server = new ChatEndpointServer("secret"))
            using (var client = new ChatClient())
            {
                var credentials = new ChatCredentials { Url = server.Url("output"), Bearer = "secret" };
                // The licence gate makes SendAsync end in cancellation, and the empty request log
                // shows that nothing reached the server.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.SendAsync(credentials, "hi", "s1", CancellationToken.None));
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public void LiveContextAnswersOnIdlingAndReachesThePromptWithoutNames()
        {
            var application = new Application();
            var uiApplication = new UIApplication(application);
            var document = new Document(application, "Secret Tower") { PathName = "C:\\Projects\\Secret Tower.rvt" };
            document.ActiveView = document.AddElement(new ViewPlan { Name = "Level 1" });
            var wall = document.AddElement(new Element { Category = new Category("Walls", BuiltInCategory.OST_Walls) });
            uiApplication.ActiveUIDocument = new UIDocument(document);
            uiApplication.ActiveUIDocument.Selection.SetElementIds(new[] { wall.Id });
            var module = new ChatModule();

            using (var stop = new CancellationTokenSource())
            {
                // A token cancelled before any idling cancels the request at once.
                Task<ChatLiveSnapshot> stopped = ChatRevitContext.RequestAsync(stop.Token);
                stop.Cancel();
                Assert.True(stopped.IsCanceled);
            }

            // The request stays pending until OnIdling takes the snapshot, so Result is read only
            // after that call.
            Task<ChatLiveSnapshot> request = ChatRevitContext.RequestAsync(CancellationToken.None);
            Assert.False(request.IsCompleted);
            module.OnIdling(uiApplication);
            ChatLiveSnapshot live = request.Result;

            // The prompt names the document by a placeholder and the selection by category counts.
            // The title, path and view name stay out, and the user's message comes last under its
            // marker.
            string prompt = ChatContext.PrepareWithLiveContext("Where is my wall?", new ChatCredentials(), null, null, live, out ChatContextState state, CancellationToken.None);
            Assert.Contains("Active document: [document-1]", prompt);
            Assert.Contains("Current selection by built-in category: {\"Walls\":1}", prompt);
            Assert.DoesNotContain("Secret Tower", prompt);
            Assert.DoesNotContain("Level 1", prompt);
            Assert.EndsWith("[USER MESSAGE]" + Environment.NewLine + "Where is my wall?", prompt);

            // The next turn with the same state leaves the unchanged sections out.
            request = ChatRevitContext.RequestAsync(CancellationToken.None);
            module.OnIdling(uiApplication);
            // Passing the state from the previous turn drops the unchanged sections and puts a
            // single unchanged note in their place.
            string next = ChatContext.PrepareWithLiveContext("And now?", new ChatCredentials(), null, state, request.Result, out _, CancellationToken.None);
            Assert.DoesNotContain("[SESSION CONTEXT]", next);
            Assert.Contains("Work context unchanged since the last successful turn.", next);
        }

        [Fact]
        public void FailuresAndModelChangesAreCollectedInTheBackground()
        {
            var application = new Application();
            // Model changes are recorded through the application's DocumentChanged event;
            // failures, further down, go through the module's OnFailuresProcessing.
            application.DocumentChanged += (sender, e) => DocumentChangeTracker.HandleDocumentChanged(e);
            var uiApplication = new UIApplication(application);
            var document = new Document(application, "Project");
            document.ActiveView = document.AddElement(new ViewPlan());
            uiApplication.ActiveUIDocument = new UIDocument(document);
            var module = new ChatModule();

            Task<ChatLiveSnapshot> request = ChatRevitContext.RequestAsync(CancellationToken.None);
            module.OnIdling(uiApplication);
            // This first turn sets the state, so the second turn reports what happened after it.
            ChatContext.PrepareWithLiveContext("first", new ChatCredentials(), null, null, request.Result, out ChatContextState state, CancellationToken.None);

            Element wall;
            using (var transaction = new Transaction(document, "Create Wall"))
            {
                transaction.Start();
                wall = document.AddElement(new Element { Category = new Category("Walls", BuiltInCategory.OST_Walls) });
                transaction.Commit();
            }

            // Registering the definition lets FindFailureSymbol map the warning's text back to its
            // symbol. It does so even with a leading quote and an element count after the text.
            FailureDefinition.CreateFailureDefinition(BuiltInFailures.OverlapFailures.DuplicateInstances, FailureSeverity.Warning, "There are identical instances in the same place.");
            var accessor = new FailuresAccessor(document) { TransactionName = "Copy" };
            accessor.AddMessage(new FailureMessage(BuiltInFailures.OverlapFailures.DuplicateInstances) { Description = "There are identical instances in the same place." }.SetFailingElement(wall.Id));
            module.OnFailuresProcessing(new FailuresProcessingEventArgs(accessor));

            request = ChatRevitContext.RequestAsync(CancellationToken.None);
            module.OnIdling(uiApplication);
            string prompt = ChatContext.PrepareWithLiveContext("second", new ChatCredentials(), null, state, request.Result, out _, CancellationToken.None);
            Assert.Contains("Commit Create Wall; added instances Walls=1", prompt);
            // The failure line carries the severity, symbol, transaction name, commit request,
            // message count and the failing elements by category.
            Assert.Contains("Failure-processing Warning: OverlapFailures.DuplicateInstances; transaction Copy; commit requested; messages=1; reported failing elements=1 (Walls=1)", prompt);
            Assert.Equal("OverlapFailures.DuplicateInstances",
                ChatRevitContext.FindFailureSymbol("'Warning: There are identical instances in the same place. (2 elements)"));

            // Closing the document drops the failures collected for it. The next snapshot still
            // lists the document, now with no failures.
            module.OnDocumentClosing(document);
            request = ChatRevitContext.RequestAsync(CancellationToken.None);
            module.OnIdling(uiApplication);
            Assert.Empty(request.Result.Documents.Single().Failures);
        }

        [Fact]
        public void SessionsConnectionAndSimulationAreStoredForTheUser()
        {
            // Sessions round-trip by SessionId and are gone after DeleteSession. The connection
            // file under the settings folder keeps the token out of plain text yet loads it back.
            // Each AppendSimulation call adds one TURN separator to the session's transcript.
            var session = new ChatSession { Title = "Walls" };
            session.Messages.Add(new ChatMessage { Role = "user", Content = "hi" });
            ChatStorage.SaveSession(session);
            ChatSession loaded = ChatStorage.LoadSessions(out bool errors).Single(x => x.SessionId == session.SessionId);
            Assert.False(errors);
            Assert.Equal("hi", loaded.Messages.Single().Content);
            ChatStorage.DeleteSession(loaded);
            Assert.DoesNotContain(ChatStorage.LoadSessions(out errors), x => x.SessionId == session.SessionId);

            ChatCredentials credentials = ChatStorage.LoadCredentials();
            credentials.Url = "https://bridge.example/chat";
            credentials.Bearer = "top-secret-token";
            ChatStorage.SaveCredentials(credentials);
            string stored = Path.Combine(Globals.AddinSettingsDirectory, "Chat", "Connection.dat");
            Assert.DoesNotContain("top-secret-token", File.ReadAllText(stored));
            Assert.Equal("top-secret-token", ChatStorage.LoadCredentials().Bearer);
            Assert.False(ChatStorage.LoadCredentials().IsSimulation);

            // The Desktop folder comes from a Windows shell call; here it is the test folder.
            typeof(ChatStorage).GetField("_simulationDirectory", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, TestHost.Directory);
            string path = ChatStorage.AppendSimulation(session.SessionId, "prompt\nsecond line");
            ChatStorage.AppendSimulation(session.SessionId, "again");
            string transcript = File.ReadAllText(path);
            // Two appends give two separators, and the "\n" in the prompt comes out as
            // Environment.NewLine.
            Assert.Equal(2, transcript.Split(new[] { "==================== TURN ====================" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("prompt" + Environment.NewLine + "second line", transcript);
        }
    }
}
