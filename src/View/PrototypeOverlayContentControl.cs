/*
 * Overlay content control that places a centered prototype warning over its content. The
 * parameterless and one-flag constructors chain into the two-flag one with false defaults, and in
 * design mode no overlay is set.
 */
using DentalDB;
using DentalGUIHelper;
using System.ComponentModel;
using System.Windows;

#nullable enable

namespace RenriNex.View;

public class PrototypeOverlayContentControl : OverlayContentControl
{
    public PrototypeOverlayContentControl()
        :this(false)
    {

    }

    public PrototypeOverlayContentControl(bool forceHideWarning)
        :this(forceHideWarning,false)
    {

    }

    public PrototypeOverlayContentControl(bool forceHideWarning,bool forceShowWarning)
    {
        if (DesignerProperties.GetIsInDesignMode(this))
        {
            return;
        }
        // forceShowWarning wins; otherwise the warning shows unless forceHideWarning or
        // HidePrototypeWarning is set, so the default constructor shows it while that setting is
        // off.
        if (forceShowWarning || (!forceHideWarning && !Config.ApplicationSettings.HidePrototypeWarning))
        {

            PrototypeWarningOverlay warningOverlay = new PrototypeWarningOverlay(false,false);

            warningOverlay.VerticalAlignment = VerticalAlignment.Center;
            warningOverlay.HorizontalAlignment = HorizontalAlignment.Center;
            this.Overlay = warningOverlay;
        }
    }
}
