/*
 * xUnit tests that drive CDirectX through CreateVideoAnnotation and its stream, close, DVD,
 * temp-name and dispose calls. They check what it reports through a recording CPlayerApi: events
 * with their property sets, callbacks, ready calls and stored properties. Each test gets a new
 * class instance, and with it a new CDirectX bound to a new form. Tests run one at a time because
 * they share the registry key, environment variables, temp media and Application.OpenForms. Media
 * come from CPlayerApi.MakeMedia, which returns the path of a file built from a source
 * description.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using NCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NDirectX.Tests
{
    public class AnnotationTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so these recorders start empty every time.
        /// </summary>
        private CPlayerApi iApi = new CPlayerApi();
        private CDirectX iDirectX;
        private Form iGuiForm = new Form();

        public AnnotationTests()
        {
            this.iDirectX = new CDirectX(this.iApi);
            // The tests run on the thread that made this form, so CreateVideoAnnotation calls its
            // handler directly.
            this.iDirectX.SetGuiForm(this.iGuiForm);
        }

        /// <summary>
        /// Asserts the returned error, and returns the annotation even on failure so the test can
        /// inspect its fields.
        /// </summary>
        private CAnnotationPlay Open(TAVQTrackType aType, string aFile, uint aId, TError aExpected)
        {
            CAnnotationPlay anno = new CAnnotationPlay();
            anno.iId = aId;
            anno.iFilename = aFile;
            anno.iAVQTrackType = aType;
            Assert.Equal(aExpected, this.iDirectX.CreateVideoAnnotation(anno, this.iApi.GetPropertyContainer()));
            return anno;
        }

        /// <summary>
        /// A failed open is expected to send exactly one EEventClosed carrying the id under EPeriod
        /// and one EPlayerErrorCallback. The error must be stored as a long under EErrorCbStatus,
        /// and no annotation or owned window may remain.
        /// </summary>
        private void AssertClosedWithError(uint aId, TError aError)
        {
            Assert.Equal(TEventCall.EEventClosed, this.iApi.iEvents.Single().Item1);
            Assert.Equal((long)aId, this.iApi.iEvents.Single().Item2[TProperty.EPeriod]);
            Assert.Equal((long)aError, this.iApi.iProperties[TProperty.EErrorCbStatus]);
            Assert.Equal(TEventCallback.EPlayerErrorCallback, this.iApi.iCallbacks.Single());
            Assert.Empty(this.iDirectX.GetAnnotations());
            Assert.Empty(this.iGuiForm.OwnedForms);
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener is stopped so the test can
            // use that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void VideoOpensWithItsPeriodAndSize()
        {
            // 2 seconds at 10 frames per second, 160 × 120.
            string video = CPlayerApi.MakeMedia("testsrc=size=160x120:rate=10:duration=2", "v.avi");
            // The annotation is opened by the bare name v.avi, so it is found only through
            // ELocalPath.
            this.iApi.iProperties[TProperty.ELocalPath] = Path.GetDirectoryName(video);

            CAnnotationPlay anno = this.Open(TAVQTrackType.EPotVideoAnnotation, "v.avi", 3, TError.ENoError);

            Tuple<TEventCall, System.Collections.Generic.Dictionary<TProperty, object>> opened = this.iApi.iEvents.Single();
            Assert.Equal(TEventCall.EEventOpened, opened.Item1);
            // A 2-second source gives a period of 2000 ms.
            Assert.Equal(2000L, opened.Item2[TProperty.EPeriod]);
            Assert.Equal(TAVQTrackType.EPotVideoAnnotation, opened.Item2[TProperty.EAvqTrackType]);
            Assert.Equal(160, anno.VideoWidth);
            Assert.Equal(120, anno.VideoHeight);
            Assert.IsType<VideoBox>(anno.iForm);
            Assert.Same(anno, this.iDirectX.GetAnnotations().Single());
        }

        [Fact]
        public void VideoWithNoPictureKeepsNoWindow()
        {
            string audio = CPlayerApi.MakeMedia("sine=duration=1", "a.wav");
            // The path given below is absolute, so this folder, which doesn't exist, is not used.
            this.iApi.iProperties[TProperty.ELocalPath] = "/nowhere";

            CAnnotationPlay anno = this.Open(TAVQTrackType.EPotVideoAnnotation, audio, 3, TError.ENoError);

            // The one-second tone gives 1000 ms; with no picture, no window is expected, though
            // the player object is kept.
            Assert.Equal(1000L, anno.iPeriod);
            Assert.Null(anno.iForm);
            Assert.NotNull(anno.iVideo);
        }

        [Fact]
        public void UnreadableVideoIsReportedClosed()
        {
            string folder = Path.GetDirectoryName(CPlayerApi.MakeMedia("sine=duration=1", "a.wav"));
            // ffprobe can't read this text, so Video's constructor throws COMException, which is
            // expected to come back as EAvqNotSupported.
            File.WriteAllText(Path.Combine(folder, "bad.avi"), "not a video");
            this.iApi.iProperties[TProperty.ELocalPath] = folder;

            CAnnotationPlay anno = this.Open(TAVQTrackType.EPotVideoAnnotation, "bad.avi", 4, TError.EAvqNotSupported);

            Assert.Null(anno.iVideo);
            this.AssertClosedWithError(4, TError.EAvqNotSupported);
        }

        [Fact]
        public void VideoPeriodFixIsAddedAndReadOnce()
        {
            string video = CPlayerApi.MakeMedia("testsrc=size=160x120:rate=10:duration=2", "v.avi");
            this.iApi.iProperties[TProperty.ELocalPath] = "/nowhere";
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\NDirectX"))
                {
                    key.SetValue("FixVideoPeriodMs", 250);
                    // 2000 ms from the video plus 250 from the registry gives 2250.
                    Assert.Equal(2250L, this.Open(TAVQTrackType.EPotVideoAnnotation, video, 1, TError.ENoError).iPeriod);
                    key.SetValue("FixVideoPeriodMs", 900);
                    // Still 2250, not 2900, because the value was read once at the first open.
                    Assert.Equal(2250L, this.Open(TAVQTrackType.EPotVideoAnnotation, video, 2, TError.ENoError).iPeriod);
                }
            }
            finally
            {
                // Removes the key so that later tests get no period fix.
                Registry.CurrentUser.DeleteSubKeyTree("Software\\NDirectX");
            }
        }

        [Fact]
        public void StreamPlaysTheRtpAddressOfItsSdp()
        {
            int port = FreePort();
            string url = "http://127.0.0.1:" + port + "/live.sdp";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Thread server = new Thread(() =>
            {
                // Serves exactly one request, after which the thread ends; server.Join waits for
                // it.
                HttpListenerContext context = listener.GetContext();
                byte[] sdp = Encoding.ASCII.GetBytes("v=0\r\no=- 1 1 IN IP4 10.0.0.9\r\ns=360\r\nc=IN IP4 239.1.2.3/127\r\nt=0 0\r\nm=video 5004 RTP/AVP 96\r\n");
                context.Response.OutputStream.Write(sdp, 0, sdp.Length);
                context.Response.Close();
            });
            server.Start();

            CAnnotationPlay anno = this.Open(TAVQTrackType.EAVQTrack360, url, 5, TError.ENoError);
            server.Join();
            listener.Stop();

            VideoBox box = Assert.IsType<VideoBox>(anno.iForm);
            // VlcControl keeps the address it was told to play as its Text.
            Assert.Equal("rtp://@239.1.2.3:5004", box.vlcControl.Text);
            Assert.True(box.vlcControl.Visible);
            Assert.Equal(TEventCall.EEventOpened, this.iApi.iEvents.Single().Item1);
        }

        [Fact]
        public void StreamThatNobodyAnswersGoesToTheErrorCallback()
        {
            // Nothing listens on the port, so the download fails, yet the call is still expected
            // to return ENoError. The failure must go to the error callback with a log, with no
            // event and no annotation.
            this.Open(TAVQTrackType.EAVQTrack360, "http://127.0.0.1:" + FreePort() + "/live.sdp", 5, TError.ENoError);

            Assert.Equal(TEventCallback.EPlayerErrorCallback, this.iApi.iCallbacks.Single());
            Assert.NotEmpty((string)this.iApi.iProperties[TProperty.EErrorCallbackLog]);
            Assert.Empty(this.iApi.iEvents);
            Assert.Empty(this.iDirectX.GetAnnotations());
        }

        [Fact]
        public void AnimationOpensWithItsPeriodAndSize()
        {
            string video = CPlayerApi.MakeMedia("testsrc=size=160x120:rate=10:duration=2", "v.avi");
            string audio = CPlayerApi.MakeMedia("sine=duration=1", "a.wav");

            CAnnotationPlay anno = this.Open(TAVQTrackType.EAnimationAnnotation, video, 6, TError.ENoError);
            CAnnotationPlay sound = this.Open(TAVQTrackType.EAnimationAnnotation, audio, 7, TError.ENoError);
            string sdp = Path.Combine(Path.GetDirectoryName(audio), "live.sdp");
            // A local SDP file with bare \n line ends, opened as an animation.
            File.WriteAllText(sdp, "v=0\nc=IN IP4 239.1.2.3/127\nm=video 5004 RTP/AVP 96\n");
            CAnnotationPlay stream = this.Open(TAVQTrackType.EAnimationAnnotation, sdp, 8, TError.ENoError);

            // iEvents[0] holds the event of the first open, the 2-second video.
            Assert.Equal(2000L, this.iApi.iEvents[0].Item2[TProperty.EPeriod]);
            Assert.Equal(160, anno.VideoWidth);
            Assert.Equal(120, anno.VideoHeight);
            Assert.NotNull(anno.iForm);
            Assert.Equal(1000L, sound.iPeriod);
            Assert.Null(sound.iForm);
            // The test expects 1000 ms for the stream as well as for the one-second tone.
            Assert.Equal(1000L, stream.iPeriod);
            Assert.Equal(3, this.iDirectX.GetAnnotations().Count);
        }

        [Fact]
        public void MissingAnimationIsReportedClosed()
        {
            // A missing file is expected to give EAvqConstructFailed and to leave no player object
            // set.
            CAnnotationPlay anno = this.Open(TAVQTrackType.EAnimationAnnotation, "/nowhere/missing.mov", 8, TError.EAvqConstructFailed);

            Assert.Null(anno.iQtMedia);
            this.AssertClosedWithError(8, TError.EAvqConstructFailed);
        }

        [Fact]
        public void NotebooksOpenWithNoWindowAndCloseStreamClosesThem()
        {
            // Notebook names aren't files; the opens are expected to succeed anyway and to create
            // no window.
            this.Open(TAVQTrackType.ENotebookAnnotation, "page1", 11, TError.ENoError);
            CAnnotationPlay notebook = this.Open(TAVQTrackType.ENotebookAnnotation, "page2", 12, TError.ENoError);
            this.iApi.iEvents.Clear();

            System.Collections.Generic.List<IAnnotationPlay> copy = this.iDirectX.GetAnnotations();
            // Clearing the returned list must not touch CDirectX's own list, as the count of 2
            // below shows.
            copy.Clear();
            this.iDirectX.CloseStream();

            Assert.Null(notebook.iForm);
            Assert.Equal(2, this.iDirectX.GetAnnotations().Count);
            // One EEventClosed per notebook, carrying the ids in opening order.
            Assert.Equal(new object[] { 11L, 12L }, this.iApi.iEvents.Select(aEvent => aEvent.Item2[TProperty.EPeriod]));
            Assert.All(this.iApi.iEvents, aEvent => Assert.Equal(TEventCall.EEventClosed, aEvent.Item1));
        }

        [Fact]
        public void AnnotationOpenedDuringCloseStreamWaitsForIt()
        {
            this.Open(TAVQTrackType.ENotebookAnnotation, "page1", 11, TError.ENoError);
            Thread opener = new Thread(() => this.Open(TAVQTrackType.ENotebookAnnotation, "page2", 12, TError.ENoError));
            // The hook runs on the first EventCall during CloseStream and clears itself so it runs
            // only once. Join(500) waits at most half a second for the opener, so a blocked open
            // doesn't hold up the close.
            this.iApi.iOnEventCall = () =>
            {
                this.iApi.iOnEventCall = null;
                opener.Start();
                opener.Join(500);
            };

            this.iDirectX.CloseStream();
            opener.Join();

            // Both notebooks are expected to be listed once the opener has finished.
            Assert.Equal(2, this.iDirectX.GetAnnotations().Count);
        }

        [Fact]
        public void TempWavIsInTheTempFolderEvenWithNoTempVariable()
        {
            string temp = Environment.GetEnvironmentVariable("TEMP");
            string tmp = Environment.GetEnvironmentVariable("TMP");
            try
            {
                Environment.SetEnvironmentVariable("TEMP", null);
                Environment.SetEnvironmentVariable("TMP", null);
                // With TEMP and TMP unset, the name still lands in Path.GetTempPath().
                // "C:\a\b.mp3" becomes "b-mp3-temp.wav": the folder is dropped, the dot becomes a
                // dash and "-temp.wav" is added.
                Assert.Equal(Path.Combine(Path.GetTempPath(), "b-mp3-temp.wav"), this.iDirectX.getTempWav("C:\\a\\b.mp3"));
                Environment.SetEnvironmentVariable("TMP", "T:\\tmp");
                // Path.GetTempPath checks TMP first on Windows, so the name moves to T:\tmp.
                Assert.Equal("T:\\tmp\\b-mp3-temp.wav", this.iDirectX.getTempWav("C:\\a\\b.mp3"));
            }
            finally
            {
                // Restores both variables even when an assertion fails.
                Environment.SetEnvironmentVariable("TEMP", temp);
                Environment.SetEnvironmentVariable("TMP", tmp);
            }
        }

        [Fact]
        public void DvdPlaysAndStopsWithOrWithoutAWindow()
        {
            // A stop with no DVD window is expected to create one, in the stopped state, and to
            // send EEventDVDStop; Last() picks the newest CDvd.
            this.iDirectX.StopDvd();
            Assert.Equal(TEventCallback.EEventDVDStop, this.iApi.iCallbacks.Single());
            DVDPlayerNET.CDvd dvd = Application.OpenForms.OfType<DVDPlayerNET.CDvd>().Last();
            Assert.Equal("stopped", dvd.iState);

            this.iDirectX.PlayDvd();
            // The chapter goes from 1 to 2, and only one ready call, (ENoError, EEventDVDPlay), is
            // expected.
            this.iDirectX.NextChDvd();
            Assert.Equal(Tuple.Create(TError.ENoError, TEventCall.EEventDVDPlay), this.iApi.iReady.Single());
            Assert.Equal(TEventCallback.EEventDVDPlay, this.iApi.iCallbacks.Last());
            Assert.Equal("playing", dvd.iState);
            Assert.Equal(2, dvd.iChapter);

            this.iDirectX.CloseDvd();
            Assert.True(dvd.IsDisposed);
            // After CloseDvd has disposed the window, a play is expected to open a new playing
            // one.
            this.iDirectX.PlayDvd();
            DVDPlayerNET.CDvd playing = Application.OpenForms.OfType<DVDPlayerNET.CDvd>().Last();
            Assert.Equal("playing", playing.iState);

            // StartDvdPlayer is expected to dispose the current window and report EEventDVDOpen.
            this.iDirectX.StartDvdPlayer();
            Assert.True(playing.IsDisposed);
            Assert.Equal(Tuple.Create(TError.ENoError, TEventCall.EEventDVDOpen), this.iApi.iReady.Last());
        }

        [Fact]
        public void DisposeReleasesTheAnnotations()
        {
            this.iDirectX.Dispose();

            // ThrowsAny also accepts exceptions derived from ArgumentNullException.
            Assert.ThrowsAny<ArgumentNullException>(() => this.iDirectX.GetAnnotations());
        }
    }
}
