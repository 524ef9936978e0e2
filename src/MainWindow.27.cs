using System;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace BellaDex
{
    public partial class MainWindow : Window
    {
        // Glisser sur la piste d'une bande = deplace son curseur (position X dans la piste).
        private void SetDemoSwarmBand(int captured, Canvas track, Action<double> moveTo)
        {
            // A one-element array lets every handler below share one mutable drag flag.
            bool[] dragging = new bool[] { false };
            track.PreviewMouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                dragging[0] = true;
                // Capturing the mouse keeps move and up events coming when the pointer leaves the
                // track mid-drag.
                track.CaptureMouse();
                moveTo(e.GetPosition(track).X);
            };
            track.PreviewMouseMove += delegate(object s, MouseEventArgs e)
            {
                // Without this check a plain hover over the track would move the cursor.
                if (dragging[0]) moveTo(e.GetPosition(track).X);
            };
            track.PreviewMouseLeftButtonUp += delegate { dragging[0] = false; track.ReleaseMouseCapture(); };
            // Tactile : on branche aussi l'API touch ; Handled evite un double
            // declenchement si la touche est aussi promue en souris.
            track.PreviewTouchDown += delegate(object s, TouchEventArgs e)
            {
                // Touch capture makes the later move and up events for this finger arrive here
                // even outside the track.
                track.CaptureTouch(e.TouchDevice);
                moveTo(e.GetTouchPoint(track).Position.X);
                e.Handled = true;
            };
            track.PreviewTouchMove += delegate(object s, TouchEventArgs e)
            {
                // No drag flag is needed for touch: only the captured finger's moves reach here
                // between down and up.
                moveTo(e.GetTouchPoint(track).Position.X);
                e.Handled = true;
            };
            track.PreviewTouchUp += delegate(object s, TouchEventArgs e)
            {
                track.ReleaseTouchCapture(e.TouchDevice);
                e.Handled = true;
            };
        }

        // Zone tactile d'une bande EQ : la position Y dans swarmEqStage donne la valeur de la bande.
        private void SetSwarmEqHit(int captured, Rectangle hit, double plotH)
        {
            // This is a one-element array so the handlers share one mutable drag flag.
            bool[] dragging = new bool[] { false };
            Action<double> setFrom = delegate(double y)
            {
                // captured must be a valid index into swarmEqValues.
                swarmEqValues[captured] = SwarmEqValueAt(y, plotH);
                RedrawSwarmEqStage();
                // Dragging a band counts as shopper activity, the same as a tap.
                lastActivity = DateTime.Now;
            };
            hit.PreviewMouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                dragging[0] = true;
                hit.CaptureMouse();
                // Y is read relative to swarmEqStage, not the hit rectangle, so every band maps
                // the same height to the same value.
                setFrom(e.GetPosition(swarmEqStage).Y);
            };
            hit.PreviewMouseMove += delegate(object s, MouseEventArgs e)
            {
                if (dragging[0]) setFrom(e.GetPosition(swarmEqStage).Y);
            };
            hit.PreviewMouseLeftButtonUp += delegate { dragging[0] = false; hit.ReleaseMouseCapture(); };
            // Tactile : memes reglages via les evenements touch.
            hit.PreviewTouchDown += delegate(object s, TouchEventArgs e)
            {
                // While this finger is captured, its moves still reach this rectangle after it
                // slides off.
                hit.CaptureTouch(e.TouchDevice);
                setFrom(e.GetTouchPoint(swarmEqStage).Position.Y);
                e.Handled = true;
            };
            hit.PreviewTouchMove += delegate(object s, TouchEventArgs e)
            {
                setFrom(e.GetTouchPoint(swarmEqStage).Position.Y);
                e.Handled = true;
            };
            hit.PreviewTouchUp += delegate(object s, TouchEventArgs e)
            {
                hit.ReleaseTouchCapture(e.TouchDevice);
                e.Handled = true;
            };
        }

        private struct DevPropKey
        {
            public Guid FormatId;
            public uint Pid;
        }

        private enum HealthLevel
        {
            Ok,
            Warn,
            Down
        }

        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        private struct SpDevInfoData
        {
            public uint Size;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }
    }
}
