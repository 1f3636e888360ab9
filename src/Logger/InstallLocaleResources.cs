/*
 * Loads localized strings from "*.nopres.xml" language pack files and writes them into the locale
 * string resource table for every language. Each file's culture suffix tags the values read from
 * it. Values are grouped by resource name, and each language gets either the value from its own
 * culture file or the first value found. Missing rows are inserted in one batch. Existing rows are
 * overwritten only through InstallAsync, while UpdateAsync only adds. UnInstallAsync deletes rows
 * whose name contains a mask.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.WebPImages.Logger
{
    public class InstallLocaleResources
    {
        /// <summary>
        /// Holds one value read from one pack file, tagged with that file's culture suffix.
        /// </summary>
        private class LocaleResourceInfo
        {
            public string FileSuffix { get; set; }
            public string Value { get; set; }
        }

        private static async Task ApplyLocaleResourcesAsync(bool isUpdateIfFound)
        {
            const string languagePacks = "/Plugins/Language pack";

            var languageService = EngineContext.Current.Resolve<ILanguageService>();
            var localeStringResourceRepository = EngineContext.Current.Resolve<IRepository<LocaleStringResource>>();
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();

            var languages = await languageService.GetAllLanguagesAsync(true);

            if (!languages.Any())
                return;

            var resourcesPath = fileProvider.MapPath(PluginLog.Folder + languagePacks);

            // Resource names are compared case-insensitively, so names differing only in case are
            // merged into one entry.
            var locales = new Dictionary<string, List<LocaleResourceInfo>>(StringComparer.OrdinalIgnoreCase);

            foreach (var xmlFile in fileProvider.EnumerateFiles(resourcesPath, "*.nopres.xml", true))
            {
                var fileName = Path.GetFileName(xmlFile);
                // The prefix is 18 characters long, so the suffix starts right after it.
                if (!fileName.StartsWith("language_pack.res.", StringComparison.InvariantCultureIgnoreCase) || fileName.Length < 19)
                    continue;

                // For example, "language_pack.res.en-US.nopres.xml" gives the suffix "en-US",
                // which is later compared with LanguageCulture.
                var fileSuffix = fileName.Substring(18, 5);

                var name = string.Empty;

                // Setting XmlResolver to null stops external entities and DTDs from being
                // resolved. The reader is disposed at the end of each file's iteration.
                using var xmlReader = new XmlTextReader(xmlFile) { XmlResolver = null };

                while (xmlReader.Read())
                {
                    switch (xmlReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            {
                                // A blank Name attribute causes "continue", which moves the while
                                // loop to the next node and leaves any earlier name in place.
                                if (xmlReader.Name == "LocaleResource")
                                {
                                    var localeResource = xmlReader.GetAttribute("Name");
                                    if (string.IsNullOrWhiteSpace(localeResource))
                                        continue;

                                    name = localeResource.Trim();
                                }

                                break;
                            }

                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                            {
                                // The name persists through child elements, so both
                                // <LocaleResource Name="x">text</LocaleResource> and
                                // <LocaleResource Name="x"><Value>text</Value></LocaleResource>
                                // record "text" under "x".
                                if (!string.IsNullOrWhiteSpace(xmlReader.Value) && !string.IsNullOrWhiteSpace(name))
                                {
                                    var localeInfo = new LocaleResourceInfo
                                    {
                                        FileSuffix = fileSuffix,
                                        Value = xmlReader.Value.Trim()
                                    };

                                    if (locales.TryGetValue(name, out var value))
                                    {
                                        value.Add(localeInfo);
                                    }
                                    else
                                    {
                                        locales[name] = new List<LocaleResourceInfo> { localeInfo };
                                    }
                                }

                                // Resetting the name here means only the first text node after a
                                // resource element counts, even when that text is blank.
                                name = string.Empty;
                                break;
                            }

                        case XmlNodeType.EndElement:
                            {
                                name = string.Empty;
                                break;
                            }
                    }
                }
            }

            if (locales.Count == 0)
                return;

            var resourceNames = locales.Keys.ToList();

            // One query fetches all matching rows. The lookup key uses the lower-cased name plus
            // the language id, so the in-memory match ignores case.
            var existingResources = localeStringResourceRepository.Table
                .Where(r => resourceNames.Contains(r.ResourceName))
                .ToList()
                .ToLookup(r => (r.ResourceName.ToLowerInvariant(), r.LanguageId));

            var newResources = new List<LocaleStringResource>();
            var toUpdateResources = new List<LocaleStringResource>();

            foreach (var (resourceName, localeInfos) in locales)
            {
                foreach (var lang in languages)
                {
                    // For example, with languages en-US and de-DE and a resource only in the en-US
                    // file, de-DE also gets the en-US value. The fallback is the first value in
                    // file enumeration order.
                    var valueToSet = localeInfos.FirstOrDefault(l => l.FileSuffix.Equals(lang.LanguageCulture, StringComparison.InvariantCultureIgnoreCase))?.Value ??
                                     localeInfos.FirstOrDefault()?.Value;

                    if (string.IsNullOrWhiteSpace(valueToSet))
                        continue;

                    // If several rows share a name and language, only the first one is considered.
                    var existingResource = existingResources[(resourceName.ToLowerInvariant(), lang.Id)].FirstOrDefault();

                    if (existingResource == null)
                    {
                        newResources.Add(new LocaleStringResource
                        {
                            LanguageId = lang.Id,
                            ResourceName = resourceName,
                            ResourceValue = valueToSet
                        });
                    }
                    else if (isUpdateIfFound)
                    {
                        existingResource.ResourceValue = valueToSet;
                        toUpdateResources.Add(existingResource);
                    }
                }
            }

            // Inserts and updates are each sent as one batch, after all names and languages have
            // been processed.
            if (newResources.Any())
                await localeStringResourceRepository.InsertAsync(newResources);

            if (toUpdateResources.Any())
                await localeStringResourceRepository.UpdateAsync(toUpdateResources);
        }

        public static async Task InstallAsync() => await ApplyLocaleResourcesAsync(true);

        public static async Task UpdateAsync() => await ApplyLocaleResourcesAsync(false);

        /// <summary>
        /// Deletes every resource whose name contains the mask anywhere, one row at a time. A blank
        /// mask deletes nothing.
        /// </summary>
        public static async Task UnInstallAsync(string languageResourceMask)
        {
            if (string.IsNullOrWhiteSpace(languageResourceMask))
                return;

            var localeStringResourceRepository = EngineContext.Current.Resolve<IRepository<LocaleStringResource>>();

            var resources = localeStringResourceRepository.Table
                .Where(r => r.ResourceName.Contains(languageResourceMask))
                .ToList();

            foreach (var resource in resources)
                await localeStringResourceRepository.DeleteAsync(resource);
        }
    }
}
