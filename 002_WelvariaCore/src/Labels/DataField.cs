using System.Globalization;

namespace Welvaria.Core.Labels;

/// <summary>A named value the label's objects can print: from the data, asked when printing, or a serial number.</summary>
public sealed class DataField
{
    public string Name { get; set; } = "";
    public FieldSource Source { get; set; }

    /// <summary>What the designer shows for the field before there is data.</summary>
    public string? SampleValue { get; set; }
    public PromptSettings? Prompt { get; set; }
    public SerialSettings? Serial { get; set; }

    /// <summary>
    /// What the field shows before printing: a serial's first number; otherwise its sample value,
    /// or for a prompt without one, its default.
    /// </summary>
    public string? PreviewValue() => Source switch
    {
        FieldSource.Serial => (Serial ?? new SerialSettings()).Format((Serial ?? new SerialSettings()).Start),
        FieldSource.Prompt => SampleValue ?? Prompt?.Default,
        _ => SampleValue,
    };
}

/// <summary>What a prompted field asks whoever prints, and what answers it takes.</summary>
public sealed class PromptSettings
{
    public string? Question { get; init; }

    /// <summary>Asked again for every label rather than once for the run.</summary>
    public bool AskEachLabel { get; init; }
    public bool Required { get; init; }
    public int? MaxLength { get; init; }

    /// <summary>The answers allowed; null or empty allows any.</summary>
    public List<string>? Choices { get; init; }
    public PromptFormat Format { get; init; }
    public string DateFormat { get; init; } = "dd/MM/yyyy";
    public string? Default { get; init; }

    /// <summary>Start from the last answer given on this computer.</summary>
    public bool RememberLast { get; init; }
}

/// <summary>How a serial number field counts and how its numbers are written.</summary>
public sealed class SerialSettings
{
    public long Start { get; set; } = 1;
    public long Step { get; set; } = 1;

    /// <summary>How many labels in a row carry the same number.</summary>
    public int RepeatEach { get; set; } = 1;

    /// <summary>The number is padded with zeros to at least this many digits.</summary>
    public int Digits { get; set; } = 1;
    public string Prefix { get; init; } = "";
    public string Suffix { get; init; } = "";

    public string Format(long number)
        => Prefix + number.ToString("D" + Math.Max(1, Digits), CultureInfo.InvariantCulture) + Suffix;
}

/// <summary>Where a label's records come from: a CSV or Excel file, or a database query.</summary>
public sealed class LabelDataSource
{
    public DataSourceKind Kind { get; init; }
    public string? FilePath { get; set; }

    /// <summary>The workbook's sheet; null for the first sheet or a CSV file.</summary>
    public string? Sheet { get; set; }
    public bool FirstRowIsHeader { get; set; } = true;

    /// <summary>The connection text, without its password.</summary>
    public string? Connection { get; set; }
    public string? Query { get; set; }

    /// <summary>Values for the query's @parameters.</summary>
    public Dictionary<string, string?>? Parameters { get; set; }

    /// <summary>The column that says how many copies of each record to print.</summary>
    public string? QuantityColumn { get; set; }

    /// <summary>A short description for the status bar and the print dialog.</summary>
    public string Describe() => Kind switch
    {
        DataSourceKind.File => Path.GetFileName(FilePath ?? "") + (Sheet is null ? "" : $" ({Sheet})"),
        DataSourceKind.Odbc => "ODBC query",
        _ => "SQL Server query",
    };
}
