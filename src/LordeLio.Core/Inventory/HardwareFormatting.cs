/*
 * Turns raw hardware readings into display strings: byte counts become binary-unit sizes, memory
 * and drive sizes snap to the nearest nominal capacity, clock speeds become GHz, and manufacturer
 * and model strings are reduced to a canonical make plus a model name that starts at its series.
 * NormalizeComputerModel runs a fixed pipeline: canonicalize the make, cut any text before the
 * last known series word, strip make words, drop form-factor words, then trim HP desktop suffixes.
 * Numeric output uses invariant culture, and zero sizes or speeds read "Not reported".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace LordeLio.Core.Inventory;

public static partial class HardwareFormatting
{
    /// <summary>
    /// Nominal memory sizes in binary gigabytes; FormatRoundedCapacity shows whichever one is
    /// closest to the measured size.
    /// </summary>
    private static readonly double[] MemoryCapacityGb =
    [
        1, 2, 4, 8, 12, 16, 24, 32, 48, 64, 96, 128,
        192, 256, 384, 512, 768, 1024, 2048, 4096
    ];

    /// <summary>
    /// Nominal drive sizes in binary gigabytes, doubling from 16 up to 32768.
    /// </summary>
    private static readonly double[] DriveCapacityGb =
    [
        16, 32, 64, 128, 256, 512, 1024, 2048, 4096,
        8192, 16384, 32768
    ];

    /// <summary>
    /// A null value becomes empty, the marks "(R)", "(TM)", "®" and "™" are removed, and whitespace
    /// runs collapse to one space, so "Intel(R)  Core(TM) i7" becomes "Intel Core i7".
    /// </summary>
    public static string CleanProcessorName(string? value)
    {
        var cleaned = value?.Trim() ?? string.Empty;
        cleaned = TrademarkRegex().Replace(cleaned, string.Empty);
        return WhitespaceRegex().Replace(cleaned, " ").Trim();
    }

    public static string FormatBytes(ulong bytes)
    {
        if (bytes == 0)
        {
            return "Not reported";
        }

        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        var index = 0;
        // Divides by 1024 until the value drops below 1024 or PB is reached, so larger values stay
        // in PB; 1,610,612,736 bytes gives 1.5 at index 3 and prints "1.5 GB".
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        // "0.#" keeps at most one decimal and drops a trailing zero, so 2048 bytes prints "2 KB".
        return string.Create(CultureInfo.InvariantCulture, $"{value:0.#} {units[index]}");
    }

    public static string FormatMemoryCapacity(ulong bytes)
    {
        return FormatRoundedCapacity(bytes, MemoryCapacityGb);
    }

    public static string FormatDriveCapacity(ulong bytes)
    {
        return FormatRoundedCapacity(bytes, DriveCapacityGb);
    }

    /// <summary>
    /// Returns the size in decimal gigabytes as drives are marketed, or 0 for zero bytes.
    /// </summary>
    public static double AdvertisedDriveGigabytes(ulong bytes)
    {
        if (bytes == 0)
        {
            return 0;
        }

        var decimalGb = bytes / 1000000000.0;

        double[] capacities =
        [
            32, 64, 120, 128, 240, 250, 256, 480, 500, 512,
            960, 1000, 1024, 2000, 2048, 4000, 4096, 8000,
            8192, 16000, 16384
        ];
        // The nearest size is chosen by relative difference, so the tolerance grows with capacity;
        // 500,107,862,016 bytes is 500.11 decimal GB, within 10% of 500, so 500 is returned,
        // otherwise the decimal value rounded to two places is.
        var nearest = capacities.MinBy(size => Math.Abs(size - decimalGb) / size);
        return Math.Abs(nearest - decimalGb) / nearest <= 0.10
            ? nearest
            : Math.Round(decimalGb, 2);
    }

    public static string FormatClockSpeed(uint megahertz)
    {
        // 2400 MHz prints "2.40 GHz".
        return megahertz == 0
            ? "Not reported"
            : string.Create(CultureInfo.InvariantCulture, $"{megahertz / 1000.0:0.00} GHz");
    }

    public static string FormatPercentage(double value)
    {
        // Values outside 0 to 100 are clamped first, so 120 prints "100.00%".
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{Math.Clamp(value, 0, 100):0.00}%");
    }

    /// <summary>
    /// Returns the canonical make followed by the cleaned model; with no make only the model is
    /// returned, and an empty model returns empty even when the make is known.
    /// </summary>
    public static string NormalizeComputerModel(string? manufacturer, string? model)
    {
        var make = CanonicalManufacturer(manufacturer);
        var normalized = (model ?? string.Empty).Replace('_', ' ');
        normalized = WhitespaceRegex().Replace(normalized, " ").Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return normalized;
        }

        var seriesPattern = make.ToUpperInvariant() switch
        {
            "DELL" => @"\b(?:Latitude|Precision|OptiPlex|XPS|Inspiron|Vostro|Alienware|Wyse)\b",
            "LENOVO" => @"\b(?:ThinkPad|ThinkCentre|ThinkStation|ThinkBook|Yoga|IdeaPad|Legion|LOQ)\b",
            "HP" => @"\b(?:EliteBook|ProBook|ZBook|Dragonfly|Pavilion|Envy|OMEN|Victus|EliteDesk|ProDesk|Elite\s+Mini|Pro\s+Mini|EliteOne|ProOne|Chromebook|Z[248])\b",
            "MICROSOFT" => @"\bSurface\b",
            "ASUS" => @"\b(?:ExpertBook|VivoBook|ZenBook|ROG|TUF)\b",
            _ => string.Empty
        };
        if (!string.IsNullOrEmpty(seriesPattern))
        {
            var matches = Regex.Matches(normalized, seriesPattern, RegexOptions.IgnoreCase);
            if (matches.Count > 0)
            {
                // The last series match wins, so anything before it is dropped: "HP HP EliteBook
                // 840 G8" keeps "EliteBook 840 G8".
                var match = matches[^1];
                normalized = normalized[match.Index..];
            }
        }

        var qualifierPattern = make.ToUpperInvariant() switch
        {
            "HP" => @"\b(?:HP|Hewlett[ -]Packard)\b",
            "DELL" => @"\bDell(?:\s+Inc\.?)?\b",
            "LENOVO" => @"\bLenovo\b",
            "MICROSOFT" => @"\bMicrosoft\b",
            "ASUS" => @"\b(?:ASUS|ASUSTeK)\b",
            _ when make.Length > 0 => $@"\b{Regex.Escape(make)}\b",
            _ => string.Empty
        };
        if (!string.IsNullOrEmpty(qualifierPattern))
        {
            // Make words anywhere in the model become a space; an unlisted make is matched as its
            // escaped name on word boundaries.
            normalized = Regex.Replace(normalized, qualifierPattern, " ", RegexOptions.IgnoreCase);
        }

        normalized = WhitespaceRegex().Replace(normalized, " ").Trim();
        // Form-factor words are removed before HP suffix trimming, so "EliteDesk 800 G6 Small Form
        // Factor" ends as "EliteDesk 800 G6".
        normalized = RemoveFormFactorTokens(make, normalized);
        normalized = TrimOemModelSuffixes(make, normalized);

        return string.IsNullOrWhiteSpace(make)
            ? normalized
            : $"{make} {normalized}".Trim();
    }

    public static string NormalizeComputerModelOnly(string? manufacturer, string? model)
    {
        var make = CanonicalManufacturer(manufacturer);
        // Passing the canonical make through again gives the same make, since "Dell" canonicalizes
        // to "Dell".
        var full = NormalizeComputerModel(make, model);
        if (string.IsNullOrWhiteSpace(make))
        {
            return full;
        }

        // Strips one or more leading copies of the make, so "Dell Latitude 5420" becomes "Latitude
        // 5420".
        return Regex.Replace(
                full,
                $@"^(?:{Regex.Escape(make)}\s+)+",
                string.Empty,
                RegexOptions.IgnoreCase)
            .Trim();
    }

    /// <summary>
    /// Known brands are tested by substring in a fixed order, so "Dell Inc." maps to "Dell" and
    /// "Hewlett-Packard" to "HP", while a bare "HP" must be the whole value; other names only lose
    /// a trailing "Inc", "Inc." or "Corporation".
    /// </summary>
    private static string CanonicalManufacturer(string? value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Contains("Dell", StringComparison.OrdinalIgnoreCase))
        {
            return "Dell";
        }

        if (normalized.Equals("HP", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Hewlett", StringComparison.OrdinalIgnoreCase))
        {
            return "HP";
        }

        if (normalized.Contains("Lenovo", StringComparison.OrdinalIgnoreCase))
        {
            return "Lenovo";
        }

        if (normalized.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
        {
            return "Microsoft";
        }

        if (normalized.Contains("ASUS", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("ASUSTeK", StringComparison.OrdinalIgnoreCase))
        {
            return "ASUS";
        }

        return Regex.Replace(
                normalized,
                @"\s+(?:Inc\.?|Corporation)$",
                string.Empty,
                RegexOptions.IgnoreCase)
            .Trim();
    }

    private static string TrimOemModelSuffixes(string make, string model)
    {
        if (!make.Equals("HP", StringComparison.OrdinalIgnoreCase))
        {
            return model;
        }

        // Keeps just the series, a 3 or 4 digit number and the generation, so "ProDesk 600 G6 DM"
        // becomes "ProDesk 600 G6"; models that do not match pass through unchanged.
        var desktop = Regex.Match(
            model,
            @"^(?<model>(?:EliteDesk|ProDesk|Elite\s+Mini|Pro\s+Mini)\s+\d{3,4}\s+G\d+[A-Za-z]?)\b",
            RegexOptions.IgnoreCase);
        return desktop.Success
            ? WhitespaceRegex().Replace(desktop.Groups["model"].Value, " ").Trim()
            : model;
    }

    /// <summary>
    /// Dell models are returned untouched; for HP, "Elite Mini" and "Pro Mini" sit behind
    /// placeholders during removal so phrases like "Mini PC" cannot consume their "Mini", and are
    /// restored afterwards.
    /// </summary>
    private static string RemoveFormFactorTokens(string make, string model)
    {
        if (make.Equals("Dell", StringComparison.OrdinalIgnoreCase))
        {
            return model;
        }

        var result = model;
        if (make.Equals("HP", StringComparison.OrdinalIgnoreCase))
        {
            result = Regex.Replace(result, @"\bElite\s+Mini\b", "__HP_ELITE_MINI__", RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"\bPro\s+Mini\b", "__HP_PRO_MINI__", RegexOptions.IgnoreCase);
        }

        result = Regex.Replace(
            result,
            @"\b(?:Desktop\s+Mini|Mini\s+Desktop|Mini\s+PC|Micro(?:\s+Form\s+Factor)?|Small\s+Form\s+Factor|Ultra\s+Small\s+Form\s+Factor|USFF|SFF|Tiny|Notebook(?:\s+PC)?|Laptop(?:\s+PC)?)\b",
            " ",
            RegexOptions.IgnoreCase);

        result = result
            .Replace("__HP_ELITE_MINI__", "Elite Mini", StringComparison.Ordinal)
            .Replace("__HP_PRO_MINI__", "Pro Mini", StringComparison.Ordinal);
        return WhitespaceRegex().Replace(result, " ").Trim();
    }

    private static string FormatRoundedCapacity(
        ulong bytes,
        IReadOnlyList<double> candidatesGb)
    {
        if (bytes == 0)
        {
            return "Not reported";
        }

        // Sizes are measured in binary GB and the candidate with the smallest absolute difference
        // is shown; a gap of 0.05 GB or more appends the exact size, so 15.7 GiB of memory prints
        // "16 GB (15.7 GB)".
        var actualGb = bytes / 1024.0 / 1024.0 / 1024.0;
        var nearest = candidatesGb.MinBy(candidate => Math.Abs(candidate - actualGb));
        var nominal = FormatNominalGigabytes(nearest);
        var preciseSize = FormatBytes(bytes);

        return Math.Abs(actualGb - nearest) >= 0.05
            ? $"{nominal} ({preciseSize})"
            : nominal;
    }

    private static string FormatNominalGigabytes(double gigabytes)
    {
        // Whole multiples of 1024 print as TB, so 2048 gives "2 TB" while 768 gives "768 GB".
        return gigabytes >= 1024 && gigabytes % 1024 == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{gigabytes / 1024:0} TB")
            : string.Create(CultureInfo.InvariantCulture, $"{gigabytes:0} GB");
    }

    /// <summary>
    /// Matches "(R)" and "(TM)" in any letter case, plus the ® and ™ symbols.
    /// </summary>
    [GeneratedRegex(@"\((?:R|TM)\)|®|™", RegexOptions.IgnoreCase)]
    private static partial Regex TrademarkRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
