/*
 * Opens the media file named by the first command-line argument as a video annotation through
 * CDirectX, then prints the returned error and the picture size. CPrintingPlayerApi takes the
 * player's place: it writes each call CDirectX makes to the console and answers every property
 * request with the current directory. Main creates the API and hands it and a form that is never
 * shown to CDirectX. It then opens the annotation in the first container and disposes CDirectX at
 * the end.
 */
using System;
using System.IO;
using System.Windows.Forms;
using NCommon;
using NDirectX;

namespace NExample
{
    /// <summary>
    /// Plays the caller's part: a property store that prints every call CDirectX makes.
    /// </summary>
    public class CPrintingPlayerApi : IPlayerApiDX
    {
        private uint iContainers;

        public uint GetPropertyContainer()
        {
            // Pre-increments a counter that starts at 0, so the first container is 1, then 2, 3
            // and so on.
            return ++this.iContainers;
        }

        public void SetProperty<T>(TProperty aProperty, T aValue)
        {
            Console.WriteLine("SetProperty " + aProperty + " = " + aValue);
        }

        public void SetProperty<T>(TProperty aProperty, T aValue, uint aContainer)
        {
            Console.WriteLine("SetProperty " + aProperty + " = " + aValue + " in container " + aContainer);
        }

        public T GetProperty<T>(TProperty aProperty)
        {
            Console.WriteLine("GetProperty " + aProperty);
            // Gives the current directory whatever property is asked for; the cast through object
            // throws InvalidCastException unless T is string.
            return (T)(object)Environment.CurrentDirectory;
        }

        public void EventCall(TEventCall aEvent, uint aContainer)
        {
            Console.WriteLine("EventCall " + aEvent + " with container " + aContainer);
        }

        public void AsyncEventCallback(TEventCallback aCallback)
        {
            Console.WriteLine("AsyncEventCallback " + aCallback);
        }

        public void DirectXReady(TError aError, TEventCall aEvent)
        {
            Console.WriteLine("DirectXReady " + aError + " " + aEvent);
        }
    }

    public static class Program
    {
        public static void Main(string[] aArgs)
        {
            CPrintingPlayerApi playerApi = new CPrintingPlayerApi();
            CDirectX directX = new CDirectX(playerApi);
            // Main runs on the thread that created this form, so InvokeRequired is false and
            // CreateVideoAnnotation calls its handler directly rather than through Invoke.
            directX.SetGuiForm(new Form());
            CAnnotationPlay anno = new CAnnotationPlay();
            anno.iId = 1;
            // With no argument, aArgs[0] throws IndexOutOfRangeException; GetFullPath makes the
            // name absolute against the current directory.
            anno.iFilename = Path.GetFullPath(aArgs[0]);
            anno.iAVQTrackType = TAVQTrackType.EPotVideoAnnotation;
            Console.WriteLine("CreateVideoAnnotation returned " + directX.CreateVideoAnnotation(anno, playerApi.GetPropertyContainer()));
            // Both sizes stay 0 unless the open set them.
            Console.WriteLine("Picture " + anno.VideoWidth + "x" + anno.VideoHeight);
            directX.Dispose();
        }
    }
}
