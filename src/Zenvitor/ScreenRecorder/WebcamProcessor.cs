using Zenvitor.Utils.Record;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// Tracks running previews by device Index, so at most one device per index is recorded as
    /// running at a time.
    /// </summary>
    public static class WebcamProcessor
    {
        private static Dictionary<int, WebCamDevice> runningWebcams = new Dictionary<int, WebCamDevice>();
        private static object webcamMutexObj = new object();

        public static void StartWebcamDevicePreview(WebCamDevice device)
        {
            if (device == null)
                return;

            // don't let the same webcam be running more than once
            WebCamDevice runningDev = null;

            //lock webcam
            lock (webcamMutexObj)   
            {
                // Only the lookup is guarded. The stop call runs outside the lock, and
                // StopWebcamDevicePreview takes the lock itself.
                if (runningWebcams.ContainsKey(device.Index))
                {
                    runningDev = runningWebcams[device.Index];
                }
            }
            
            if (runningDev != null)
            {
                StopWebcamDevicePreview(runningDev);
            }

            try
            {
                // The device is registered only after PreviewStart returns. If the start throws,
                // nothing is recorded and the error is only logged. An entry still left for the
                // index (after a failed stop) is replaced, so the started preview stays tracked.
                device.PreviewStart();

                //lock webcam
                lock (webcamMutexObj)   
                {
                    runningWebcams[device.Index] = device;
                }
            }
            catch (Exception e)
            {
                // log the error message
                Logger.Error("RecordHelper", "StartWebcamDevicePreview",
                                        string.Format("Failed to start webcam device, {0}, {1}, {2}.", device.Name, device.Index, e.Message));
            }


        }

        public static void StopWebcamDevicePreview(WebCamDevice device)
        {
            if (device == null)
                return;

            try
            {
                // The entry is removed only when PreviewStop succeeds. After a failed stop, the
                // device stays registered as running.
                device.PreviewStop();

                //lock webcam
                lock (webcamMutexObj)
                {
                    runningWebcams.Remove(device.Index);
                }
            }
            catch (Exception e)
            {
                // log the error message
                Logger.Error("RecordHelper", "StopWebcamDevicePreview",
                                        string.Format("Failed to stop webcam device, {0}, {1}, {2}.", device.Name, device.Index, e.Message));
            }


        }


        /// <summary>
        /// Stops only devices that are both listed in RecordEnv.WebCamDevices and registered as
        /// running.
        /// </summary>
        public static void Clear()
        {
            foreach (WebCamDevice device in RecordEnv.WebCamDevices)
            {
                if (device != null)
                {
                    //lock webcam
                    bool IsRunning = false;
                    lock (webcamMutexObj)   
                    {
                        if (runningWebcams.ContainsKey(device.Index)) { 
                            IsRunning = true;
                        } 
                    } 
                    if (IsRunning)
                    {
                        StopWebcamDevicePreview(device);
                    }
                }
            }
        }
    }
}
