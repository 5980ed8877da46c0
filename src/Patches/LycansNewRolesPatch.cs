/*
 * Two static entry points show or hide CustomizerHUD through SetVisible, passing null as the
 * second argument. Each logs any exception through the plugin logger instead of letting it reach
 * the caller.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Fusion;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace ReLoupKing.Patches
{
    public static class LycansNewRolesPatch
    {
        public static void OnCustomizationShow()
        {
            try
            {
                CustomizerHUD.SetVisible(true, null);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in OnCustomizationShow: {ex}");
            }
        }

        /// <summary>
        /// Mirrors OnCustomizationShow but passes false.
        /// </summary>
        public static void OnCustomizationHide()
        {
            try
            {
                CustomizerHUD.SetVisible(false, null);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in OnCustomizationHide: {ex}");
            }
        }
    }
}
