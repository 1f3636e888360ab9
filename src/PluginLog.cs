/*
 * Exposes fixed names, a folder string, a timestamp format and a date as static read-only
 * properties.
 */
using System;

namespace MelveVo.Plugin.Misc.WebPImages;

public static class PluginLog
{
	public static string SystemName => "Sample Image Editor";

	public static string SystemName2 => "PLACEHOLDER_SECRET";

	public static string SystemName2All => "PLACEHOLDER_SECRET_ALL";

	public static string SystemName3 => "ZENDATRA.WEBP";

	public static string Folder => "MelveVo.Plugin.Misc.WebPImages";

	/// <summary>
	/// Quoted T and Z are literal text, so formatting with this pattern converts nothing to UTC.
	/// </summary>
	public static string Format2 => "yyyy-MM-dd'T'HH:mm:ss'Z'";

	public static DateTime NopCommerceReleaseDate => new DateTime(2022, 12, 20);
}
