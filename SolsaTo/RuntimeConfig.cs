/*
 * Holds per-run state that is never written to Preferences, such as the sunrise and sunset cache
 * used by AppConfig.IsDarkMode.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using SolsaTo.Data;

namespace SolsaTo
{
    public class RuntimeConfig
    {
        public RuntimeConfig()
        {
            // Collections are created once and have private setters, so their references never
            // change.
            VerifyList = new List<string>();
            Addresses = new Dictionary<string, string>();
        }
        public DateTime? Sunrise { get; set; }
        public DateTime? Sunset { get; set; }
        public bool IsGhost { get; set; }
        public List<string> VerifyList { get; private set; }

        public Dictionary<string, string> Addresses { get; private set; }
    }
}
