/*
 * Names the sound effects, music tracks and stings; UiSounds passes Sfx values such as UiClick,
 * UiSlide and UiType to AudioManager.Play to choose each blip.
 */
using System;

namespace EVTATRO.Client.Audio
{
    public enum Sfx
    {
        UiClick, UiHover, UiTab, UiBack, UiToggle, UiType, UiOpen, UiClose, UiNotify,
        UiSuccess, UiError, UiCoin, UiLevelUp, UiWhoosh, UiSlide, UiSelect,
        DragPick, DragDrop,
        WhistleShort, WhistleLong, WhistleDouble, WhistleFinal,
        KickSoft, KickMed, KickHard, Bounce, PostHit, Net,
        Save, Tackle, Grunt, Shout, Card, Flag, SubBeep,
        CheerSmall, CheerBig, Boo, Gasp, Groan, Applause, ClapPattern
    }

    /// <summary>
    /// None is the zero value, so an unset MusicId means no track.
    /// </summary>
    public enum MusicId { None, Menu, Hub, Match }

    public enum StingId { Goal, Full, Half, Card, Kickoff }
}
