/*
 * A property attribute whose constructor builds a fixed, ordered list of viewport name strings.
 * The list starts with the "<empty>" placeholder from Empty, and String.Empty entries divide the
 * names into groups: overlays, background, solar system, buildings, top effects, ships, fleet and
 * UI. Each instance builds its own new list in the same order.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class ViewportNameAttribute : PropertyAttribute
{
    /// <summary>
    /// Keeps insertion order, and String.Empty is added more than once, so entries are not unique
    /// and a name's position depends on everything added before it.
    /// </summary>
    public List<string> optionsList;

    /// <summary>
    /// Returns the same literal on every call, which makes it distinct from the String.Empty
    /// separators in the list.
    /// </summary>
    public string Empty {get{return "<empty>";}}


    public ViewportNameAttribute()
    {
        optionsList = new List<string>();
        // The placeholder sits at index 0 and a String.Empty separator at index 1, so
        // "shieldshipadd" is the first real name, at index 2.
        optionsList.Add(Empty);
        optionsList.Add(String.Empty);



            // This first group has no heading comment and ends at the next String.Empty.
            optionsList.Add("shieldshipadd");
            optionsList.Add("shieldadd");
            optionsList.Add("radar");
            optionsList.Add("postmask");
            optionsList.Add(String.Empty);
            // 3d background fx
            optionsList.Add("backgroundPlanet-1");
            optionsList.Add("backgroundPlanet");
            optionsList.Add("backgroundPlanet+1add");
            optionsList.Add("fg_animated");
            optionsList.Add("fg_clouds");
            optionsList.Add("foreground");

            optionsList.Add("bgtop");

            optionsList.Add("bg3d");
            optionsList.Add("base");

            optionsList.Add("fxbb5lerp");
            optionsList.Add("fxbb5add");

            optionsList.Add(String.Empty);
            // gate and planets
            optionsList.Add("solarsystem-1");
            optionsList.Add("solarsystem");
            optionsList.Add("solarsystemadd");
            optionsList.Add("solarsystem+1");

            optionsList.Add(String.Empty);
            // buildings batch

            optionsList.Add("buildingsbot-1");
            optionsList.Add("buildingsbot");

            optionsList.Add("buildings-1");
            optionsList.Add("buildings");
            optionsList.Add("buildingstop");

            // The d1 to d5 variants and the 0 to 4 variants below add ten separate buildingstop
            // names, each its own option.
            optionsList.Add("buildingstopd1");
            optionsList.Add("buildingstopd2");
            optionsList.Add("buildingstopd3");
            optionsList.Add("buildingstopd4");
            optionsList.Add("buildingstopd5");


            optionsList.Add("buildingstop0");
            optionsList.Add("buildingstop1");
            optionsList.Add("buildingstop2");
            optionsList.Add("buildingstop3");
            optionsList.Add("buildingstop4");

            optionsList.Add(String.Empty);
            // topfx

            optionsList.Add("fxbt5lerp");
            optionsList.Add("fxbt5add");
            optionsList.Add("fxsb5lerp");
            optionsList.Add("fxsb5add");


            optionsList.Add(String.Empty);
            // ships batch
            optionsList.Add("shipsbot");
            optionsList.Add("ships");
            optionsList.Add("shipstop");

            // This separator splits the three ship names from the ship effect names that follow,
            // with no heading of its own.
            optionsList.Add(String.Empty);
            optionsList.Add("fxshipsadd");
            optionsList.Add("fxst5lerp");
            optionsList.Add("fxst5add");


            optionsList.Add(String.Empty);
            // fleet
            optionsList.Add("fleet");
            optionsList.Add("fleetfx-1");
            optionsList.Add("fleetfx");
            optionsList.Add("fleetfx+1");
            optionsList.Add("fleetfx+1add");


            optionsList.Add(String.Empty);
            // ui
            optionsList.Add("fxflareadd");
            optionsList.Add("fx0");

            // The UI group runs from here to the end of the list, so anything appended later lands
            // after "uifxadd".
            optionsList.Add("ui");
            optionsList.Add("ui1");
            optionsList.Add("ui2");
            optionsList.Add("overlay");
            optionsList.Add("overlay1");

            optionsList.Add("uifx-1");
            optionsList.Add("uifxadd-1");
            optionsList.Add("uifx-0");

            optionsList.Add("hud-1");
            optionsList.Add("hud");

            optionsList.Add("topoverlay");
            optionsList.Add("toast-hud");

            optionsList.Add("uifx");
            optionsList.Add("uifxadd");

    }


}
