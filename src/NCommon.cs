/*
 * The types shared by CDirectX and its caller. The enums name properties, events, callbacks,
 * errors and annotation kinds. IPlayerApiDX is the caller's object that CDirectX asks for
 * properties such as EOutputPath and reports events and callbacks to. CAnnotationPlay records one
 * annotation, with the player object and windows that belong to it. The tests read the error of a
 * failed open from EErrorCbStatus as a long.
 */
using System.Windows.Forms;
using NDxsPlay;
using NQtControl;

namespace NCommon
{
    public enum TProperty
    {
        EPeriod,
        EAvqTrackType,
        ELocalPath,
        EOutputPath,
        EErrorCallbackLog,
        EErrorCbStatus
    }

    public enum TEventCall
    {
        EEventOpened,
        EEventClosed,
        EEventSave,
        EEventDVDOpen,
        EEventDVDPlay
    }

    public enum TEventCallback
    {
        EPlayerErrorCallback,
        EEventSave,
        EEventDVDPlay,
        EEventDVDPause,
        EEventDVDStop
    }

    /// <summary>
    /// ENoError is the first member, so it has the value 0, and a default TError is ENoError.
    /// </summary>
    public enum TError
    {
        ENoError,
        EAvqNotSupported,
        EAvqConstructFailed,
        ENoAudio,
        ESampleRateMismatch,
        EInvalidProfile,
        EEncodeFailed
    }

    public enum TAVQTrackType
    {
        EPotVideoAnnotation,
        EAVQTrack360,
        EAnimationAnnotation,
        ENotebookAnnotation
    }

    public enum TAnnotationType
    {
        EProgramTrack,
        EStudentTrack
    }

    /// <summary>
    /// The player's property store and event sink, handed in by the caller of CDirectX.
    /// </summary>
    public interface IPlayerApiDX
    {
        /// <summary>
        /// Gives a number that the caller passes to CreateVideoAnnotation and that the container
        /// overloads of SetProperty and EventCall take.
        /// </summary>
        uint GetPropertyContainer();
        void SetProperty<T>(TProperty aProperty, T aValue);
        void SetProperty<T>(TProperty aProperty, T aValue, uint aContainer);
        /// <summary>
        /// The caller picks T, and it must match what the store holds for that property.
        /// </summary>
        T GetProperty<T>(TProperty aProperty);
        void EventCall(TEventCall aEvent, uint aContainer);
        void AsyncEventCallback(TEventCallback aCallback);
        /// <summary>
        /// The tests expect it after DVD calls, with (ENoError, EEventDVDPlay) after PlayDvd and
        /// EEventDVDOpen after StartDvdPlayer.
        /// </summary>
        void DirectXReady(TError aError, TEventCall aEvent);
    }

    /// <summary>
    /// Has no members; GetAnnotations lists annotations under this type.
    /// </summary>
    public interface IAnnotationPlay
    {
    }

    /// <summary>
    /// One open annotation: its file, period in milliseconds (negative while not yet known),
    /// track type, player and window.
    /// </summary>
    public class CAnnotationPlay : IAnnotationPlay
    {
        public uint iId;
        public string iFilename;
        public long iPeriod = -1;
        public TAVQTrackType iAVQTrackType;
        public Video iVideo;
        public CQtControl iQtMedia;
        public Form iForm;
        public Form iOwner;

        /// <summary>
        /// The tests expect 160 × 120 for a video made at that size.
        /// </summary>
        public short VideoWidth { get; set; }
        public short VideoHeight { get; set; }
    }

    public static class CTimingConv
    {
        /// <summary>
        /// A 2-second length of 20,000,000 hundred-nanosecond units divided by this gives 2000 ms.
        /// </summary>
        public const long _100nanosec_per_millisec = 10000;
        /// <summary>
        /// Its value 1000 turns seconds into milliseconds: 2.5 s gives 2500 ms.
        /// </summary>
        public const long _10millisec_per_1sec = 1000;
    }
}
