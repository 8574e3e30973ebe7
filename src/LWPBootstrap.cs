/*
 * Applies every Harmony patch in this assembly once, when the game runs static constructors at
 * startup.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace LimworldPawnMod
{
    [StaticConstructorOnStartup]
    public static class LWPBootstrap
    {
        static LWPBootstrap()
        {
            var harmony = new Harmony("melnotec.limworldpawnmod.harmony");
            harmony.PatchAll();
        }
    }
}
