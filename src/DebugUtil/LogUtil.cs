/*
 * Thin static wrapper that writes a string to Unity's log.
 */
using UnityEngine;

namespace DebugUtil
{
    class LogUtil
    {


        public static void Log(string st)
        {
            Debug.Log(st);
        }
    }
}
