/*
 * Decides from an HTTP request whether the client can receive AVIF and WebP images, and returns
 * the pair as (avif, webp). The Accept header is read first: image/avif there ends the check at
 * once, while image/webp only sets a fallback flag. Otherwise the User-Agent is matched against
 * Chrome, Edge, Opera and Firefox in that order. The first match has its major version extracted
 * through GetBrowserVersion and compared with that browser's thresholds. An unmatched agent or an
 * unparsable version returns (false, webp-from-Accept), so a null request yields (false, false).
 */
using System;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace MelveVo.Plugin.Misc.WebPImages.Extentions
{
    public static class HttpRequestExtentions
    {
        /// <summary>
        /// Cuts a version string taken right after a browser token down to its major number, so
        /// "120.0.6099.71 Safari/537.36" becomes "120".
        /// </summary>
        private static string GetBrowserVersion(string agentString)
        {
            agentString = agentString.Trim();

            // A "mobile" suffix is dropped before the split, so "93.0.4577.62 Mobile
            // Safari/537.36" is first reduced to "93.0.4577.62" and then to "93".
            if (agentString.Contains("mobile", StringComparison.InvariantCultureIgnoreCase))
                agentString = agentString.Substring(0, agentString.IndexOf("mobile", StringComparison.InvariantCultureIgnoreCase)).Trim();

            // Text after the first '+' is cut off, keeping only the '+' and the one character
            // after it.
            if (agentString.Contains("+", StringComparison.InvariantCultureIgnoreCase))
                agentString = agentString.Substring(0, Math.Min(agentString.Length, 2 + agentString.IndexOf("+", StringComparison.InvariantCultureIgnoreCase)));

            //главная версия: 120.0.6099.71 Safari/537.36 -> 120
            var end = agentString.IndexOfAny(new[] { '.', ' ' });
            // If no '.' or space occurs after position 0, the whole trimmed string is returned and
            // decimal parsing by the caller decides.
            return end > 0 ? agentString.Substring(0, end) : agentString;
        }

        public static (bool, bool) SupportWebImages(this HttpRequest request)
        {
            // With a null request this is a null StringValues?, so listAccept stays null and the
            // whole Accept check is skipped.
            var accept = request?.Headers[HeaderNames.Accept];
            //браузеры указывают что принимают image/webp, известное узнаваемое имя
            var listAccept = accept.HasValue ? (string)accept.Value : null;
            var webp = false;
            if (!string.IsNullOrWhiteSpace(listAccept))
            {
                if (listAccept.Contains("image/webp", StringComparison.InvariantCultureIgnoreCase))
                    webp = true;

                // Returns before the User-Agent is read, and webp keeps whatever Accept said, so
                // an Accept header listing only image/avif gives (true, false).
                if (listAccept.Contains("image/avif", StringComparison.InvariantCultureIgnoreCase))
                    return (true, webp);
            }

            var agent = request?.Headers[HeaderNames.UserAgent];
            var userAgent = agent.HasValue ? (string)agent.Value : null;
            if (!string.IsNullOrWhiteSpace(userAgent))
            {
                // Chromium-based Edge agents also contain "Chrome/", so any agent containing "Edg"
                // is left for the Edge branch below.
                if (userAgent.Contains("Chrome/", StringComparison.InvariantCultureIgnoreCase) && !userAgent.Contains("Edg", StringComparison.InvariantCultureIgnoreCase))
                {
                    //Надо проверять версии, Chrome/32.0.1667.0 AVIF 93 WEBP 65
                    var ver =
                        userAgent.Substring(7 + userAgent.LastIndexOf("Chrome/", StringComparison.InvariantCultureIgnoreCase));
                    // The substring starts right after the last "Chrome/" (7 characters), so
                    // "Chrome/80.0.3987.87 Safari/537.36" gives "80" here.
                    ver = GetBrowserVersion(ver);

                    // A failed parse skips both thresholds and falls through to the Accept-based
                    // result.
                    if (decimal.TryParse(ver, NumberStyles.Any, CultureInfo.InvariantCulture, out var number))
                    {
                        // Chrome 93 and later gets both formats, and 65 to 92 gets WebP only, so
                        // "80" returns (false, true).
                        if (number >= 93)
                            return (true, true);

                        else if (number >= 65)
                            return (false, true);
                    }

                    // An older or unparsable Chrome version falls back to the WebP flag from the
                    // Accept header and never reports AVIF.
                    return (false, webp);
                }

                // The four Edge tokens are tried again in the same order below, and each offset
                // added to LastIndexOf equals the length of its token.
                if (userAgent.Contains("Edge/", StringComparison.InvariantCultureIgnoreCase) || userAgent.Contains("Edg/", StringComparison.InvariantCultureIgnoreCase) ||
                userAgent.Contains("EdgA/", StringComparison.InvariantCultureIgnoreCase) || userAgent.Contains("Edgios/", StringComparison.InvariantCultureIgnoreCase))
                {
                    //Надо проверять версии Edg/87.0.664.75 AVIF было 121 WEBP было 18 Edge/16.16299
                    //не сложно найти номер версии
                    var ver = "";
                    //совместил Edge и Edg
                    if (userAgent.Contains("Edge/", StringComparison.InvariantCultureIgnoreCase))
                        ver = userAgent.Substring(5 + userAgent.LastIndexOf("Edge/", StringComparison.InvariantCultureIgnoreCase));

                    else if (userAgent.Contains("Edg/", StringComparison.InvariantCultureIgnoreCase))
                        ver = userAgent.Substring(4 + userAgent.LastIndexOf("Edg/", StringComparison.InvariantCultureIgnoreCase));

                    else if (userAgent.Contains("EdgA/", StringComparison.InvariantCultureIgnoreCase))
                        ver = userAgent.Substring(5 + userAgent.LastIndexOf("EdgA/", StringComparison.InvariantCultureIgnoreCase));

                    else if (userAgent.Contains("Edgios/", StringComparison.InvariantCultureIgnoreCase))
                        ver = userAgent.Substring(7 + userAgent.LastIndexOf("Edgios/", StringComparison.InvariantCultureIgnoreCase));

                    ver = GetBrowserVersion(ver);

                    //маловероятно, но вдруг
                    if (decimal.TryParse(ver, NumberStyles.Any, CultureInfo.InvariantCulture, out var number))
                    {
                        // Version 121 and later gets both formats and 18 to 120 gets WebP only;
                        // the legacy "Edge/16.16299" parses to 16 and falls back to the Accept
                        // header.
                        if (number >= 121)
                            return (true, true);

                        else if (number >= 18)
                            return (false, true);
                    }

                    return (false, webp);
                }

                if (userAgent.Contains("OPR/", StringComparison.InvariantCultureIgnoreCase))
                {
                    //Надо проверять версии
                    //OPR/36.0.2130.80 AVIF 71 WEBP 12
                    //OPR/19.0.1326.47 AVIF 71 WEBP 12
                    var ver =
                        userAgent.Substring(4 + userAgent.LastIndexOf("OPR/", StringComparison.InvariantCultureIgnoreCase));
                    // The offset 4 skips "OPR/", so "OPR/36.0.2130.80" becomes "36", which the
                    // thresholds below turn into (false, true).
                    ver = GetBrowserVersion(ver);

                    if (decimal.TryParse(ver, NumberStyles.Any, CultureInfo.InvariantCulture, out var number))
                    {
                        //ниже 71 может не поддерживать
                        if (number >= 71)
                            return (true, true);

                        else if (number >= 12)
                            return (false, true);
                    }

                    return (false, webp);
                }

                if (userAgent.Contains("Firefox/", StringComparison.InvariantCultureIgnoreCase))
                {
                    //Надо проверять версии, Firefox/8.0.1 AVIF 85 WEBP 17
                    var ver = "";
                    if (userAgent.Contains("Firefox/", StringComparison.InvariantCultureIgnoreCase))
                        ver = userAgent.Substring(8 + userAgent.LastIndexOf("Firefox/", StringComparison.InvariantCultureIgnoreCase));

                    // The offset 8 skips "Firefox/"; 85 and later gets both formats and 17 to 84
                    // gets WebP only, so "Firefox/8.0.1" gives 8 and falls back.
                    ver = GetBrowserVersion(ver);

                    //маловероятно, но вдруг
                    if (decimal.TryParse(ver, NumberStyles.Any, CultureInfo.InvariantCulture, out var number))
                    {
                        if (number >= 85)
                            return (true, true);

                        else if (number >= 17)
                            return (false, true);
                    }

                    return (false, webp);
                }
            }

            //в остальных случаях оригинальные файлы
            return (false, webp);
        }
    }
}
