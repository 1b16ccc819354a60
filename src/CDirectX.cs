/*
 * Connects the player API to media playback and export. It opens annotation players for three
 * track types and keeps the ones that open in a locked list. It converts or mixes tracks into WAV,
 * MP3 or WMA files and drives a DVD player form. Every result goes back through the IPlayerApiDX
 * given to the constructor, as property writes followed by an event call, a DirectXReady call or
 * an asynchronous callback. Call SetGuiForm before annotations are created so their video boxes
 * get an owner, and SetProfile before a WMA export; both values are read when that work runs.
 * After Dispose the API and the list are null, so no other member may be called.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NCommon;
using Logger;
using NDxsPlay;
using Microsoft.Win32;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using NQtControl;
using Vlc.DotNet.Forms;
using System.Runtime.InteropServices;
using System.Security;

namespace NDirectX
{
    public partial class CDirectX : IDisposable
    {
        /// <summary>
        /// Receives every property, event and error this class reports. The constructor sets it and
        /// ReleaseReferences nulls it.
        /// </summary>
        private NCommon.IPlayerApiDX iPlayerApi;
        /// <summary>
        /// Profile number passed to the WMA conversions; it stays 0 until SetProfile is called.
        /// </summary>
        private int iProfile;

        /// <summary>
        /// Both read flags start false in the constructor.
        /// </summary>
        private bool fixAudioPeriodRead;
        private bool fixVideoPeriodRead;
        private int fixAudioPeriodMs;
        private int fixVideoPeriodMs;

        /// <summary>
        /// The stored form becomes the Owner of each video box that CreateVideoAnnotationHandler
        /// makes. A null form leaves those boxes unowned.
        /// </summary>
        public void SetGuiForm(Form aGuiForm)
        {
            this.iGuiForm = aGuiForm;
        }

        private Form iGuiForm;
        
        /// <summary>
        /// Annotations that opened successfully. CloseStream, GetAnnotations and
        /// CreateVideoAnnotationHandler each reach it through a SingleLock taken on the list
        /// itself.
        /// </summary>
        private List<CAnnotationPlay> annotations;
        public float fPlayRate;
        public float fPrevPlayRate;
        /// <summary>
        /// Created unowned in the constructor and exposed publicly.
        /// </summary>
        public Mutex mut;
        public bool bAdinternal;

        /// <summary>
        /// Forwards a key press to the DVD form. iDvdForm is null until StartDvdPlayer or a DVD
        /// command creates it, so calling this earlier throws a NullReferenceException.
        /// </summary>
        public void dvd_key(KeyEventArgs e)
        {
            iDvdForm.dvd_key(e);
        }
        private DVDPlayerNET.CDvd iDvdForm;
        private Form iParentForm;

        /// <summary>
        /// Reports a closed event for each notebook annotation, each in its own new property
        /// container that carries the annotation id as EPeriod. Other track types are skipped, and
        /// no entry is removed from the list.
        /// </summary>
        public void CloseStream()
        {
            using (SingleLock singleLock = new SingleLock(annotations))
            {
                foreach (CAnnotationPlay anno in annotations)
                {
                    if (anno.iAVQTrackType == TAVQTrackType.ENotebookAnnotation)
                    {
                        uint hProp = this.iPlayerApi.GetPropertyContainer();
                        this.iPlayerApi.SetProperty(TProperty.EPeriod, (long)anno.iId, hProp);
                        this.iPlayerApi.EventCall(TEventCall.EEventClosed, hProp);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new list holding the same annotation objects, copied under the lock. A caller
        /// can iterate it while other threads add entries, but the objects themselves are shared.
        /// </summary>
        public List<IAnnotationPlay> GetAnnotations()
        {
            List<IAnnotationPlay> newAnnotationList = null;
            using (SingleLock singleLock = new SingleLock(this.annotations))
            {
                newAnnotationList = new List<IAnnotationPlay>();
                foreach (CAnnotationPlay anno in annotations)
                {
                    newAnnotationList.Add(anno);
                }
            }
            return newAnnotationList;
        }

        public void SetProfile(int aProfile)
        {
            this.iProfile = aProfile;
        }

        /// <summary>
        /// Only the player API is taken here. The GUI form and profile are supplied later, and the
        /// DVD form is created on demand.
        /// </summary>
        public CDirectX(IPlayerApiDX aPlayerApi)
        {
            iPlayerApi = aPlayerApi;

            mut = new Mutex();
            bAdinternal = false;
            annotations = new List<CAnnotationPlay>();
            fixAudioPeriodRead = false;
            fixVideoPeriodRead = false;
        }

        /// <summary>
        /// Called from Dispose(true). Afterwards any member that touches iPlayerApi or annotations
        /// throws.
        /// </summary>
        private void ReleaseReferences()
        {
            iPlayerApi = null;
            annotations = null;
        }

        /// <summary>
        /// Builds a temp WAV path from the file name part of infile: everything after the last
        /// backslash, with every dot turned into a dash and "-temp.wav" appended. For example,
        /// "C:\media\talk.v2.mp3" gives "talk-v2-mp3-temp.wav" in the temp folder. A path with no
        /// backslash is used whole.
        /// </summary>
        public string getTempWav(string infile)
        {
            string tempwav = null;
            int i;
            string tmpDir;
            string delimiter = "\\";

            string NoBasePath = infile;
            // Scans backwards, so the first backslash found is the last one in the path. Forward
            // slashes are not treated as separators.
            for (i = infile.Length-1; i>=0 ;i--)
            {
                if (infile.Substring(i, 1).Equals(delimiter))
                {
                    NoBasePath = infile.Substring(i + 1, infile.Length - (i+1));
                    break;
                }
            }
            NoBasePath = NoBasePath.Replace(".", "-");
            NoBasePath = string.Concat(NoBasePath, "-temp.wav");
            // TEMP is tried first and then TMP. If neither is set, the system temp folder is used.
            tmpDir = Environment.GetEnvironmentVariable("TEMP");
            if (tmpDir == null)
            {
                tmpDir = Environment.GetEnvironmentVariable("TMP");
                if (tmpDir == null)
                {
                    tempwav = Path.Combine(Path.GetTempPath(), NoBasePath);
                }
                else
                {
                    // TEMP and TMP values are joined with a literal backslash, while the system
                    // fallback goes through Path.Combine.
                    tempwav = string.Concat(tmpDir, "\\", NoBasePath);
                }
            }
            else
            {
                tempwav = string.Concat(tmpDir, "\\", NoBasePath);
            }
            return tempwav;
        }

        /// <summary>
        /// Creates a video box and forces its window handle to exist through CreateControl before
        /// returning it.
        /// </summary>
        private VideoBox CreateNewVideoBox()
        {
            VideoBox vbox = null;
            vbox = new VideoBox();
            vbox.CreateControl();
            return vbox;
        }

        /// <summary>
        /// Has the same signature as CreateNewVideoBox, so that method can be invoked through a
        /// delegate.
        /// </summary>
        private delegate VideoBox CreateNewVideoBoxDelegate();

        /// <summary>
        /// Has the same signature as CreateVideoAnnotationHandler, so the handler can be invoked
        /// through a delegate.
        /// </summary>
        private delegate object CreateVideoAnnotationDelegate(NCommon.CAnnotationPlay anno, uint props);

        /// <summary>
        /// Opens one annotation player by track type, adds the annotation to the list, and reports
        /// EPeriod, EAvqTrackType and an opened event into the caller's props container. If setup
        /// fails for plain video or a QuickTime animation, it sends a closed event and an error
        /// callback and returns that error code. Any other exception goes to the error callback,
        /// and the method then returns ENoError. Track types outside the three handled ones go
        /// straight to the list and the opened event.
        /// </summary>
        private object CreateVideoAnnotationHandler(NCommon.CAnnotationPlay anno, uint props)
        {
            NCommon.TError result = NCommon.TError.ENoError;

            int videoWidth = 0, videoHeight = 0;

            string vlcSDP = null;
            string vlcSDPmrl = null;

            VideoBox tempBox = null;

            try
            {
                // Plain video: the Video object renders into a new box whose handle is created at
                // once.
                if (anno.iAVQTrackType == NCommon.TAVQTrackType.EPotVideoAnnotation)
                {
                    tempBox = new VideoBox();
                    tempBox.CreateControl();
                    if (iGuiForm != null)
                    {
                        tempBox.Owner = iGuiForm;
                    }
                    try
                    {
                        // An existing Video object is reused. Only a missing one is built, from
                        // the file name, the ELocalPath property and the box.
                        if (anno.iVideo == null)
                        {
                            anno.iVideo = new Video(anno.iFilename, this.iPlayerApi.GetProperty<string>(NCommon.TProperty.ELocalPath), tempBox);
                        }
                        anno.iForm = tempBox;

                        anno.iOwner = tempBox;
                    }
                    catch (COMException)
                    {
                        // A COM failure while opening is reported as an unsupported format. The
                        // partial player and the box are disposed and a closed event is sent for
                        // the id. EAvqNotSupported is then reported and returned without adding
                        // the annotation.
                        if (anno.iVideo != null)
                        {
                            IDisposable dsp = (IDisposable)(anno.iVideo);
                            if (dsp != null)
                            {
                                dsp.Dispose();
                            }
                        }
                        anno.iVideo = null;
                        tempBox.Dispose();
                        uint hProp = this.iPlayerApi.GetPropertyContainer();
                        iPlayerApi.SetProperty(TProperty.EPeriod, (long)anno.iId, hProp);
                        iPlayerApi.EventCall(TEventCall.EEventClosed, hProp);
                        this.iPlayerApi.SetProperty(NCommon.TProperty.EErrorCallbackLog, "UnSupported fileformat. Check codecs");
                        this.iPlayerApi.SetProperty(NCommon.TProperty.EErrorCbStatus, (long)TError.EAvqNotSupported);
                        this.iPlayerApi.AsyncEventCallback(NCommon.TEventCallback.EPlayerErrorCallback);
                        return TError.EAvqNotSupported;
                    }

                    // A negative period means it is not yet known. It is derived as Duration
                    // divided by the number of 100-nanosecond units per millisecond, plus
                    // ReadVideoPeriodFixValue. For example, a Duration of 50,000,000 divided by
                    // 10,000 gives 5000, to which the fix value is added.
                    if (anno.iPeriod < 0)
                    {
                        anno.iPeriod = (anno.iVideo.Duration / NCommon.CTimingConv._100nanosec_per_millisec) + this.ReadVideoPeriodFixValue();
                    }
                    
                    // The video is left paused after opening; playback starts only on a later
                    // request.
                    anno.iVideo.Pause();
                    anno.VideoHeight = (short)anno.iVideo.DimensionsY;
                    anno.VideoWidth = (short)anno.iVideo.DimensionsX;
                    // A height of zero or less clears iForm and iOwner, so the annotation keeps
                    // its player but has no display box.
                    if (anno.VideoHeight <= 0 )
                    {
                        anno.iForm = null;
                        anno.iOwner = null;
                    }
                }
                else if (anno.iAVQTrackType == NCommon.TAVQTrackType.EAVQTrack360)
                {
                    // 360 stream: the file name is a URL to an SDP description, and the RTP
                    // address found in it is played in the box's VLC control. This branch does not
                    // call CreateControl, set iOwner or set the period, so iPeriod keeps whatever
                    // value it had.
                    tempBox = new VideoBox();

                    if (iGuiForm != null)
                    {
                        tempBox.Owner = iGuiForm;
                    }
                    anno.iForm = tempBox;
                    vlcSDP = tempBox.DownloadSDPFromURL(anno.iFilename);
                    vlcSDPmrl = tempBox.FindRTPAddressFromSDP(vlcSDP);
                    tempBox.ShowVLCControl();
                    // VLC receives an empty options array.
                    string[] trap = new string[0];                    
                    tempBox.vlcControl.Play(vlcSDPmrl, trap);
                }
                else if (anno.iAVQTrackType == NCommon.TAVQTrackType.EAnimationAnnotation)
                {
                    // QuickTime animation: a CQtControl keyed by the annotation id is initialised.
                    // Only if that returns 0 is it given the box as owner and asked to open the
                    // file into the box's window handle.
                    tempBox = new VideoBox();

                    if (iGuiForm != null)
                    {
                        tempBox.Owner = iGuiForm;
                    }
                    int rcqt = 0;
                    int start = 0;
                    anno.iForm = tempBox;
                    anno.iOwner = tempBox;
                    anno.iQtMedia = new CQtControl((int)anno.iId);
                    rcqt = anno.iQtMedia.InitQtPlayer();
                    if (rcqt == 0)
                    {
                        anno.iQtMedia.Owner(tempBox);
                        IntPtr formHandle = anno.iForm.Handle;
                        start = anno.iQtMedia.QtOpenFile(anno.iFilename, formHandle);
                    }
                    // A nonzero code from either initialisation or opening counts as failure. The
                    // player is disposed and nulled, and the form disposed, before the closed event
                    // and error are sent, so the annotation is never added with a dead player.
                    if (rcqt != 0 || start != 0)
                    {
                        IDisposable dsp = (IDisposable)(anno.iQtMedia);
                        if (dsp != null)
                        {
                            dsp.Dispose();
                        }
                        anno.iQtMedia = null;
                        tempBox.Dispose();
                        uint hProp = this.iPlayerApi.GetPropertyContainer();
                        iPlayerApi.SetProperty(TProperty.EPeriod, (long)anno.iId, hProp);
                        iPlayerApi.EventCall(TEventCall.EEventClosed, hProp);
                        this.iPlayerApi.SetProperty(NCommon.TProperty.EErrorCbStatus, (long)TError.EAvqConstructFailed);
                        this.iPlayerApi.SetProperty(NCommon.TProperty.EErrorCallbackLog,
                            "Quicktime movie cannot be opened, Check if quicktime is installed");
                        this.iPlayerApi.AsyncEventCallback(NCommon.TEventCallback.EPlayerErrorCallback);
                        return TError.EAvqConstructFailed;
                    }

                    // The opened movie is paused. When iPeriod is negative, the movie size scaled
                    // by CTimingConv._10millisec_per_1sec becomes the period.
                    start = anno.iQtMedia.QtPause();
                    try
                    {
                        if (anno.iPeriod < 0)
                        {
                            anno.iPeriod = (long)(anno.iQtMedia.QtGetSize() * CTimingConv._10millisec_per_1sec);
                        }
                    }
                    catch (Exception)
                    {
                        // GetSize failed 
                        if (anno.iFilename.ToLowerInvariant().EndsWith(".sdp"))
                        {
                            // If reading the size throws, only a file ending in ".sdp" (in any
                            // letter case) gets a period of 1000. Any other file keeps its
                            // negative period.
                            anno.iPeriod = 1000;
                        }
                    }
                    // Only width and height both 0 clear the display box; one nonzero dimension
                    // keeps it.
                    anno.iQtMedia.QtGetVideoDimesion(ref videoWidth, ref videoHeight);
                    anno.VideoHeight = (short)videoHeight;
                    anno.VideoWidth = (short)videoWidth;
                    if (videoWidth == 0 && videoHeight == 0)
                    {
                        anno.iForm = null;
                        anno.iOwner = null;
                    }
                }
                // The annotation is added under the SingleLock that CloseStream and
                // GetAnnotations hold on this list.
                using (SingleLock singleLock = new SingleLock(annotations))
                {
                    annotations.Add(anno);
                }
                // These are reported only after the add, so a caller reacting to the opened event
                // finds the annotation in GetAnnotations.
                this.iPlayerApi.SetProperty(NCommon.TProperty.EPeriod, anno.iPeriod, props);
                this.iPlayerApi.SetProperty(TProperty.EAvqTrackType, anno.iAVQTrackType, props);
                this.iPlayerApi.EventCall(NCommon.TEventCall.EEventOpened, props);
            }
            catch (System.Exception e)
            {
                // The message goes to the error callback without setting EErrorCbStatus. If the
                // failure came after the add, the annotation is already in the list.
                this.iPlayerApi.SetProperty(NCommon.TProperty.EErrorCallbackLog, e.Message);
                this.iPlayerApi.AsyncEventCallback(NCommon.TEventCallback.EPlayerErrorCallback);
            }

            return result;
        }

        /// <summary>
        /// Mixes the tracks into a WAV through MixTogether. The other exports except SaveAsWav
        /// follow the same sequence. On failure it sets an empty log text and the error status and
        /// raises the error callback. It always raises EEventSave. On success it deletes this
        /// process's PridelioTmpprog and PridelioTmpstud files and its PridelioTmp folder. It
        /// always ends with DirectXReady carrying the error and EEventSave.
        /// </summary>
        public void BothAsWav()
        {
            TError err = TError.ENoError;
            string tempDene = null;


            err = MixTogether();
            if (TError.ENoError != err)
            {
                this.iPlayerApi.SetProperty(TProperty.EErrorCallbackLog, "");
                this.iPlayerApi.SetProperty(TProperty.EErrorCbStatus, (long)err);
                this.iPlayerApi.AsyncEventCallback(TEventCallback.EPlayerErrorCallback);
            }
            this.iPlayerApi.AsyncEventCallback(TEventCallback.EEventSave); // Notify app to enter Save mode, just to show progress bar and such
            if (TError.ENoError == err)
            {
                tempDene = Path.GetTempPath();
                // Trimming the trailing backslash lets each path be built with exactly one
                // explicit separator.
                if (tempDene.EndsWith("\\"))
                {
                    tempDene = tempDene.Remove(tempDene.Length - 1, 1);
                }  // Delete trailing backslash on temppath
                // Temp names carry the process id, so two running copies do not delete each
                // other's files. Here the program file is "PridelioTmpprog<pid>.wav" and the folder
                // is "PridelioTmp<pid>".
                String studpath = tempDene + "\\" + "PridelioTmpstud" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                String progpath = tempDene + "\\" + "PridelioTmpprog" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                CleanupProgStud(progpath, studpath);

                CleanUpTempFolder(tempDene + '\\' + "PridelioTmp" + Convert.ToString(Process.GetCurrentProcess().Id));

            }
            this.iPlayerApi.DirectXReady(err, TEventCall.EEventSave);
            return;

        }
        /// <summary>
        /// Same sequence as BothAsWav, mixing through MixTogetherMp3.
        /// </summary>
        public void BothAsMp3()
        {
            TError err = TError.ENoError;
            String tempDene = null;

            err = MixTogetherMp3();
            if (TError.ENoError != err)
            {
                this.iPlayerApi.SetProperty(TProperty.EErrorCallbackLog, "");
                this.iPlayerApi.SetProperty(TProperty.EErrorCbStatus, (long)err);
                this.iPlayerApi.AsyncEventCallback(TEventCallback.EPlayerErrorCallback);
            }
            this.iPlayerApi.AsyncEventCallback(TEventCallback.EEventSave); // Notify app to enter Save mode, just to show progress bar and such
            if (TError.ENoError == err)
            {
                tempDene = Path.GetTempPath();
                if (tempDene.EndsWith("\\"))
                {
                    tempDene = tempDene.Remove(tempDene.Length - 1, 1);
                }  // Delete trailing backslash on temppath
                String studpath = tempDene + "\\" + "PridelioTmpstud" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                String progpath = tempDene + "\\" + "PridelioTmpprog" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                CleanupProgStud(progpath, studpath);

                CleanUpTempFolder(tempDene + '\\' + "PridelioTmp" + Convert.ToString(Process.GetCurrentProcess().Id));
            }
            this.iPlayerApi.DirectXReady(err, TEventCall.EEventSave);
            return;

        }
        /// <summary>
        /// Same sequence as BothAsWav, mixing through MixTogetherWma with the profile stored by
        /// SetProfile.
        /// </summary>
        public void BothAsWma()
        {
            TError err = TError.ENoError;
            String tempDene = null;


            err = MixTogetherWma(iProfile);
            if (TError.ENoError != err)
            {
                this.iPlayerApi.SetProperty(TProperty.EErrorCallbackLog, "");
                this.iPlayerApi.SetProperty(TProperty.EErrorCbStatus, (long)err);
                this.iPlayerApi.AsyncEventCallback(TEventCallback.EPlayerErrorCallback);
            }
            this.iPlayerApi.AsyncEventCallback(TEventCallback.EEventSave); // Notify app to enter Save mode, just to show progress bar and such
            if (TError.ENoError == err)
            {
                tempDene = Path.GetTempPath();
                if (tempDene.EndsWith("\\"))
                {
                    tempDene = tempDene.Remove(tempDene.Length - 1, 1);
                }  // Delete trailing backslash on temppath
                String studpath = tempDene + "\\" + "PridelioTmpstud" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                String progpath = tempDene + "\\" + "PridelioTmpprog" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                CleanupProgStud(progpath, studpath);

                CleanUpTempFolder(tempDene + '\\' + "PridelioTmp" + Convert.ToString(Process.GetCurrentProcess().Id));
            }
            this.iPlayerApi.DirectXReady(err, TEventCall.EEventSave);
            return;

        }
        /// <summary>
        /// Converts the program track to WAV at the EOutputPath property. Unlike the other exports,
        /// it raises no error callback. On every call, success included, it writes the error status
        /// and the "no audio" log text before DirectXReady reports the result.
        /// </summary>
        public void SaveAsWav()
        {
            TError err = TError.ENoError;
            String tempDene = null;
            string tempOut = null;

            tempOut = this.iPlayerApi.GetProperty<string>(TProperty.EOutputPath);

            err = ConvertTrackToWav(tempOut, TTrackConvert.EProgramToWav);
            this.iPlayerApi.AsyncEventCallback(TEventCallback.EEventSave); // Notify app to enter Save mode, just to show progress bar and such
            this.iPlayerApi.SetProperty(TProperty.EErrorCbStatus, (long)err);
            this.iPlayerApi.SetProperty(TProperty.EErrorCallbackLog, "Saving Program track to Wav Failed. No audio on Program track");

            if (TError.ENoError == err)
            {




                tempDene = Path.GetTempPath();
                if (tempDene.EndsWith("\\"))
                {
                    tempDene = tempDene.Remove(tempDene.Length - 1, 1);
                }  // Delete trailing backslash on temppath

                // Cleanup temp files in the %temp directory

                String studpath = tempDene + "\\" + "PridelioTmpstud" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                String progpath = tempDene + "\\" + "PridelioTmpprog" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                CleanupProgStud(progpath, studpath);

                CleanUpTempFolder(tempDene + '\\' + "PridelioTmp" + Convert.ToString(Process.GetCurrentProcess().Id));
            }
            this.iPlayerApi.DirectXReady(err, TEventCall.EEventSave);
            return;

        }

        /// <summary>
        /// Converts the program track to MP3, reporting the same way as BothAsWav.
        /// </summary>
        public void SaveAsMp3()
        {
            TError err = TError.ENoError;
            String tempDene = null;


            err = ConvertProgramTrackToMp3();
            if (TError.ENoError != err)
            {
                this.iPlayerApi.SetProperty(TProperty.EErrorCallbackLog, "");
                this.iPlayerApi.SetProperty(TProperty.EErrorCbStatus, (long)err);
                this.iPlayerApi.AsyncEventCallback(TEventCallback.EPlayerErrorCallback);
            }
            this.iPlayerApi.AsyncEventCallback(TEventCallback.EEventSave); // Notify app to enter Save mode, just to show progress bar and such
            if (TError.ENoError == err)
            {
                tempDene = Path.GetTempPath();

                if (tempDene.EndsWith("\\"))
                {
                    tempDene = tempDene.Remove(tempDene.Length - 1, 1);
                }  // Delete trailing backslash on temppath

                String studpath = tempDene + "\\" + "PridelioTmpstud" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                String progpath = tempDene + "\\" + "PridelioTmpprog" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                CleanupProgStud(progpath, studpath);
                CleanUpTempFolder(tempDene + '\\' + "PridelioTmp" + Convert.ToString(Process.GetCurrentProcess().Id));
            }
            this.iPlayerApi.DirectXReady(err, TEventCall.EEventSave);
            return;

        }
        /// <summary>
        /// Converts the program track to WMA with the stored profile, reporting the same way as
        /// BothAsWav.
        /// </summary>
        public void SaveAsWma()
        {
            TError err = TError.ENoError;
            String tempDene = null;

            err = ConvertProgramTrackToWma(iProfile);
            if (TError.ENoError != err)
            {
                this.iPlayerApi.SetProperty(TProperty.EErrorCallbackLog, "");
                this.iPlayerApi.SetProperty(TProperty.EErrorCbStatus, (long)err);
                this.iPlayerApi.AsyncEventCallback(TEventCallback.EPlayerErrorCallback);
            }
            this.iPlayerApi.AsyncEventCallback(TEventCallback.EEventSave); // Notify app to enter Save mode, just to show progress bar and such
            if (TError.ENoError == err)
            {
                tempDene = Path.GetTempPath();

                if (tempDene.EndsWith("\\"))
                {
                    tempDene = tempDene.Remove(tempDene.Length - 1, 1);
                }  // Delete trailing backslash on temppath
                String studpath = tempDene + "\\" + "PridelioTmpstud" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                String progpath = tempDene + "\\" + "PridelioTmpprog" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                CleanupProgStud(progpath, studpath);
                CleanUpTempFolder(tempDene + '\\' + "PridelioTmp" + Convert.ToString(Process.GetCurrentProcess().Id));
            }
            this.iPlayerApi.DirectXReady(err, TEventCall.EEventSave);
            return;

        }


        /// <summary>
        /// Converts the student track to WAV at EOutputPath. It reports errors the same way as
        /// BothAsWav, not the way SaveAsWav does.
        /// </summary>
        public void SaveStudentAsWav()
        {
            TError err = TError.ENoError;
            String tempDene = null;
            string tempOut = null;


            tempOut = this.iPlayerApi.GetProperty<string>(TProperty.EOutputPath);
            err = ConvertTrackToWav(tempOut, TTrackConvert.EStudentToWav);


            if (TError.ENoError != err)

            {

                this.iPlayerApi.SetProperty(TProperty.EErrorCallbackLog, "");
                this.iPlayerApi.SetProperty(TProperty.EErrorCbStatus, (long)err);
                this.iPlayerApi.AsyncEventCallback(TEventCallback.EPlayerErrorCallback);
            }
            this.iPlayerApi.AsyncEventCallback(TEventCallback.EEventSave); // Notify app to enter Save mode, just to show progress bar and such
            if (TError.ENoError == err)
            {
                tempDene = Path.GetTempPath();

                if (tempDene.EndsWith("\\"))
                {
                    tempDene = tempDene.Remove(tempDene.Length - 1, 1);
                }  // Delete trailing backslash on temppath
                String studpath = tempDene + "\\" + "PridelioTmpstud" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                String progpath = tempDene + "\\" + "PridelioTmpprog" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                CleanupProgStud(progpath, studpath);

                CleanUpTempFolder(tempDene + '\\' + "PridelioTmp" + Convert.ToString(Process.GetCurrentProcess().Id));
            }
            this.iPlayerApi.DirectXReady(err, TEventCall.EEventSave);
            return;

        }

        /// <summary>
        /// Converts the student track to MP3, reporting the same way as BothAsWav.
        /// </summary>
        public void SaveStudentAsMp3()
        {
            TError err = TError.ENoError;
            String tempDene = null;


            err = ConvertStudentTrackToMp3();
            if (TError.ENoError != err)
            {
                this.iPlayerApi.SetProperty(TProperty.EErrorCallbackLog, "");
                this.iPlayerApi.SetProperty(TProperty.EErrorCbStatus, (long)err);
                this.iPlayerApi.AsyncEventCallback(TEventCallback.EPlayerErrorCallback);
            }
            this.iPlayerApi.AsyncEventCallback(TEventCallback.EEventSave); // Notify app to enter Save mode, just to show progress bar and such
            if (TError.ENoError == err)
            {
                tempDene = Path.GetTempPath();

                if (tempDene.EndsWith("\\"))
                {
                    tempDene = tempDene.Remove(tempDene.Length - 1, 1);
                }  // Delete trailing backslash on temppath
                String studpath = tempDene + "\\" + "PridelioTmpstud" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                String progpath = tempDene + "\\" + "PridelioTmpprog" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                CleanupProgStud(progpath, studpath);

                CleanUpTempFolder(tempDene + '\\' + "PridelioTmp" + Convert.ToString(Process.GetCurrentProcess().Id));
            }
            this.iPlayerApi.DirectXReady(err, TEventCall.EEventSave);
            return;

        }
        /// <summary>
        /// Converts the student track to WMA with the stored profile, reporting the same way as
        /// BothAsWav.
        /// </summary>
        public void SaveStudentAsWma()
        {
            TError err = TError.ENoError;
            String tempDene = null;

            err = ConvertStudentTrackToWma(iProfile);
            if (TError.ENoError != err)
            {
                this.iPlayerApi.SetProperty(TProperty.EErrorCallbackLog, "");
                this.iPlayerApi.SetProperty(TProperty.EErrorCbStatus, (long)err);
                this.iPlayerApi.AsyncEventCallback(TEventCallback.EPlayerErrorCallback);
            }
            this.iPlayerApi.AsyncEventCallback(TEventCallback.EEventSave); // Notify app to enter Save mode, just to show progress bar and such
            if (TError.ENoError == err)
            {
                tempDene = Path.GetTempPath();

                if (tempDene.EndsWith("\\"))
                {
                    tempDene = tempDene.Remove(tempDene.Length - 1, 1);
                }  // Delete trailing backslash on temppath
                String studpath = tempDene + "\\" + "PridelioTmpstud" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                String progpath = tempDene + "\\" + "PridelioTmpprog" + Convert.ToString(Process.GetCurrentProcess().Id) + ".wav";
                CleanupProgStud(progpath, studpath);
                CleanUpTempFolder(tempDene + '\\' + "PridelioTmp" + Convert.ToString(Process.GetCurrentProcess().Id));
            }

            this.iPlayerApi.DirectXReady(err, TEventCall.EEventSave);
            return;
        }

        /// <summary>
        /// Always creates a new DVD form. A form that is already open is closed first.
        /// </summary>
        public void StartDvdPlayer()
        {
            if (iDvdForm != null && !iDvdForm.IsDisposed)
            {
                iDvdForm.close();
            }
            iDvdForm = new DVDPlayerNET.CDvd();
            iDvdForm.Show();
            // DirectXReady always receives ENoError here.
            this.iPlayerApi.DirectXReady(NCommon.TError.ENoError, NCommon.TEventCall.EEventDVDOpen);

        }
        /// <summary>
        /// Plays on the current form, creating and showing a new one when there is none or the old
        /// one was disposed. DirectXReady gets the play result. On success an EEventDVDPlay
        /// callback follows; otherwise the error status is set and the error callback raised.
        /// </summary>
        public void PlayDvd()
        {
            NCommon.TError err = NCommon.TError.ENoError;
            if (iDvdForm != null)
            {
                if (!iDvdForm.IsDisposed)
                {
                    err = iDvdForm.Play();
                }
                else
                {
                    iDvdForm = new DVDPlayerNET.CDvd();
                    iDvdForm.Show();
                    err = iDvdForm.Play();
                }
            }
            else
            {
                iDvdForm = new DVDPlayerNET.CDvd();
                iDvdForm.Show();
                err = iDvdForm.Play();
            }
            this.iPlayerApi.DirectXReady(err, TEventCall.EEventDVDPlay);


            if (err == NCommon.TError.ENoError)
            {
                this.iPlayerApi.AsyncEventCallback(NCommon.TEventCallback.EEventDVDPlay);
            }
            else
            {
                this.iPlayerApi.SetProperty(NCommon.TProperty.EErrorCbStatus, (long)err);
                this.iPlayerApi.AsyncEventCallback(NCommon.TEventCallback.EPlayerErrorCallback);
            }
        }
        /// <summary>
        /// When there is no form, a new one is created and shown before the command runs. A
        /// disposed form is left as it is and the command is skipped. EEventDVDStop is raised
        /// either way.
        /// </summary>
        public void StopDvd()
        {
            if (iDvdForm != null)
            {
                if (!iDvdForm.IsDisposed)
                {
                    iDvdForm.stop();
                }
            }
            else
            {
                iDvdForm = new DVDPlayerNET.CDvd();
                iDvdForm.Show();
                iDvdForm.stop();
            }
            this.iPlayerApi.AsyncEventCallback(TEventCallback.EEventDVDStop);

        }
        /// <summary>
        /// Same pattern as StopDvd; EEventDVDPause is raised in every case.
        /// </summary>
        public void PauseDvd()
        {
            if (iDvdForm != null)
            {
                if (!iDvdForm.IsDisposed)
                {
                    iDvdForm.pause();
                }
            }
            else
            {
                iDvdForm = new DVDPlayerNET.CDvd();
                iDvdForm.Show();
                iDvdForm.pause();
            }
            this.iPlayerApi.AsyncEventCallback(TEventCallback.EEventDVDPause);
        }
        /// <summary>
        /// Fast forward follows the same pattern and raises no callback, as do the chapter, menu
        /// and full-screen commands below.
        /// </summary>
        public void FwDvd()
        {
            if (iDvdForm != null)
            {
                if (!iDvdForm.IsDisposed)
                {
                    iDvdForm.fw();
                }
            }
            else
            {
                iDvdForm = new DVDPlayerNET.CDvd();
                iDvdForm.Show();
                iDvdForm.fw();
            }
        }
        public void NextChDvd()
        {
            if (iDvdForm != null)
            {
                if (!iDvdForm.IsDisposed)
                {
                    iDvdForm.nextChapter();
                }
            }
            else
            {
                iDvdForm = new DVDPlayerNET.CDvd();
                iDvdForm.Show();
                iDvdForm.nextChapter();
            }
        }
        public void PrevChDvd()
        {
            if (iDvdForm != null)
            {
                if (!iDvdForm.IsDisposed)
                {
                    iDvdForm.prevChapter();
                }
            }
            else
            {
                iDvdForm = new DVDPlayerNET.CDvd();
                iDvdForm.Show();
                iDvdForm.prevChapter();

            }
        }
        public void RootMenuDvd()
        {
            if (iDvdForm != null)
            {
                if (!iDvdForm.IsDisposed)
                {
                    iDvdForm.rootmenu();
                }
            }
            else
            {
                iDvdForm = new DVDPlayerNET.CDvd();
                iDvdForm.Show();
                iDvdForm.rootmenu();
            }
        }
        public void TitleMenuDvd()
        {
            if (iDvdForm != null)
            {
                if (!iDvdForm.IsDisposed)
                {
                    iDvdForm.titlemenu();
                }
            }
            else
            {
                iDvdForm = new DVDPlayerNET.CDvd();
                iDvdForm.Show();
                iDvdForm.titlemenu();

            }
        }
        /// <summary>
        /// When there is no form, one is created and shown only to be closed. EEventDVDStop follows
        /// in every case.
        /// </summary>
        public void CloseDvd()
        {
            if (iDvdForm != null)
            {
                if (!iDvdForm.IsDisposed)
                {
                    iDvdForm.close();
                }

            }
            else
            {
                iDvdForm = new DVDPlayerNET.CDvd();
                iDvdForm.Show();
                iDvdForm.close();

            }
            this.iPlayerApi.AsyncEventCallback(TEventCallback.EEventDVDStop);
        }
        public void FullScreenDvd()
        {
            if (iDvdForm != null)
            {
                if (!iDvdForm.IsDisposed)
                {
                    iDvdForm.fullscreen();
                }
            }
            else
            {
                iDvdForm = new DVDPlayerNET.CDvd();
                iDvdForm.Show();
                iDvdForm.fullscreen();

            }
        }
        /// <summary>
        /// Deletes the program temp WAV and then the student one, through Module1.TryDeleteFile
        /// with the same arguments.
        /// </summary>
        private void CleanupProgStud(string aProg, string aStud)
        {
            Module1.TryDeleteFile(aProg, 1, 300);
            Module1.TryDeleteFile(aStud, 1, 300);
        }
        /// <summary>
        /// Deletes the folder recursively. A missing folder raises DirectoryNotFoundException,
        /// which is an IOException, so it is only written to debug output. Other exception types,
        /// such as UnauthorizedAccessException, reach the caller.
        /// </summary>
        private void CleanUpTempFolder(string path)
        {
            try
            {
                Directory.Delete(path, true);
            }
            catch (System.IO.IOException ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.Message);
                System.Diagnostics.Debug.WriteLine("Error: NDirectX::CDirectX::CleanUpTempFolder");
            }
        }

        /// <summary>
        /// Per-file state for mixing: the WAV path with its open stream and reader, plus start,
        /// duration, channel count, sample range and annotation type. The class has no disposal of
        /// its own, so whoever opens the stream and reader must close them.
        /// </summary>
        public class MixItem
        {
            public string strWav;
            public FileStream fsWav;
            public BinaryReader brWav;
            public int iStart;
            public int iDuration;
            public int iChannels;
            public int iStartSample;
            public int iEndSample;
            public NCommon.TAnnotationType TrackType;
        }


        /// <summary>
        /// Only the disposing path does work; with false nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.ReleaseReferences();
            }
        }


        #region IDisposable Members

        /// <summary>
        /// Releases the references and suppresses finalization. The mutex, the DVD form and the
        /// annotation players are not disposed here.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
