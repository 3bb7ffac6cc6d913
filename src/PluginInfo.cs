/*
 * Holds the plugin's identity constants: GUID, display name and version string.
 */
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Worldhalla.API;
using Worldhalla.API.World;
using Worldhalla.Plugin.Core;

static class PluginInfo {
    public const string PLUGIN_GUID = "Worldhalla.Plugin";
    public const string PLUGIN_NAME = "Worldhalla.Plugin";
    public const string PLUGIN_VERSION = "1.0.1";
}
