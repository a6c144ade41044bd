using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Common.Enums;
using Velderix.Common.Services;

namespace QuickSearchCore
{
    /// <summary>
    /// Decides, per program or web domain, whether quick search may start, and keeps that in the
    /// local storage it is given.
    /// </summary>
    public class QSAvailabilityHelper
    {
        private const string ExclusionsKey = "QuickSearchExclusions";
        private const string EnabledKey = "QuickSearchEnabled";
        private const string DoubleClickKey = "QuickSearchDoubleClick";

        private readonly ILocalStorageService _storage;
        private readonly object _lock = new object();

        public QSAvailabilityHelper(ILocalStorageService storage)
        {
            _storage = storage;
            ExcludedAppsAndDomains = Load<List<string>>(ExclusionsKey) ?? new List<string>();
            IsQuickSearchEnabled = Load<bool?>(EnabledKey) ?? true;
            IsDoubleClickEnabled = Load<bool?>(DoubleClickKey) ?? true;
        }

        /// <summary>
        /// Programs (process names) and web domains where quick search stays off.
        /// </summary>
        public List<string> ExcludedAppsAndDomains { get; }

        public bool IsQuickSearchEnabled { get; private set; }

        /// <summary>
        /// Whether a word selected by a double click shows the icon.
        /// </summary>
        public bool IsDoubleClickEnabled { get; private set; }

        public void DisableQSForAppOrDomain(QuickSearchModeEnum mode, string appName, string domainName)
        {
            var name = mode == QuickSearchModeEnum.Domain && !string.IsNullOrEmpty(domainName) ? domainName : appName;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            lock (_lock)
            {
                if (!IsListed(name))
                {
                    ExcludedAppsAndDomains.Add(name);
                }
                Save(ExclusionsKey, ExcludedAppsAndDomains.ToList());
            }
        }

        /// <summary>
        /// Takes a program or domain off the exclusion list ("deleteQuickSearchExclusion").
        /// </summary>
        public void ExcludeUnsupportedApp(string app)
        {
            lock (_lock)
            {
                ExcludedAppsAndDomains.RemoveAll(x => string.Equals(x, app, StringComparison.OrdinalIgnoreCase));
                Save(ExclusionsKey, ExcludedAppsAndDomains.ToList());
            }
        }

        /// <summary>
        /// The settings page's "quickSearch" and "doubleClick" flags, "true" or "false"; null leaves
        /// a flag as it is.
        /// </summary>
        public void SetQuickSearchMode(string quickSearch, string doubleClick)
        {
            if (bool.TryParse(quickSearch, out var enabled))
            {
                IsQuickSearchEnabled = enabled;
                Save(EnabledKey, enabled);
            }
            if (bool.TryParse(doubleClick, out var byDoubleClick))
            {
                IsDoubleClickEnabled = byDoubleClick;
                Save(DoubleClickKey, byDoubleClick);
            }
        }

        public bool IsExcluded(string appName, string domainName)
        {
            lock (_lock)
            {
                return IsListed(appName) || IsListed(domainName);
            }
        }

        /// <summary>
        /// Whether a selection made in this program (or web domain) shows the icon.
        /// </summary>
        public bool IsAvailable(string appName, string domainName, bool byDoubleClick)
        {
            return IsQuickSearchEnabled && (IsDoubleClickEnabled || !byDoubleClick) && !IsExcluded(appName, domainName);
        }

        private bool IsListed(string name)
        {
            return !string.IsNullOrEmpty(name) && ExcludedAppsAndDomains.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        }

        private T Load<T>(string key)
        {
            return _storage.GetAsync<T>(key).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        private void Save<T>(string key, T value)
        {
            _storage.SetAsync(key, value).ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }
}
