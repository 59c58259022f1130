/*
 * Rewinds a package's read position to zero and returns that same package.
 */
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace SolreTec.FishAttractor
{
    internal static class LocalMessage
    {
        internal static ZPackage ReadFromStart(ZPackage package)
        {
            package.SetPos(0);
            return package;
        }
    }
}
