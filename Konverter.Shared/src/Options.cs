using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Konverter;

/// <summary>
/// Options of the conversion with their captions and descriptions.
/// An option is <see cref="NeedsCutter">cutter-dependent</see> when it needs a cutter diameter.
/// </summary>
public sealed record OptionInfo(string Id, string Title, string Hint, bool DefaultOn,
                                bool NeedsCutter = false);

public static class OptionCatalog
{
    /// <summary>
    /// These strings are the keys of ConvertOptions.On, so renaming one makes stored flags fall
    /// back to the default.
    /// </summary>
    public const string LabelTurn = "labelTurn";
    public const string CornerMarks = "cornerMarks";

    /// <summary>
    /// DefaultOn is the value IsOn reports for an option that has no entry in On.
    /// </summary>
    public static readonly IReadOnlyList<OptionInfo> All = [
        new(LabelTurn, "Разворот этикеток",
            "Программа читает размер детали на этикетке (первый размер — вдоль верхней стороны) и сверяет с тем, " +
            "как деталь лежит на листе. Лежит не так — в программу наклейки ставится R90 (если Базис не поставил " +
            "сам), а при повороте по часовой ещё и картинка переворачивается на 180°; так — R0 и картинка как есть.",
            true),
        new(CornerMarks, "Метки по углам",
            "Во всех внешних углах каждой детали — отверстие-метка сверлом присадки, первой операцией УП; на " +
            "длинных деталях — ещё метки по длине. Отступ считается от края детали.",
            false, NeedsCutter: true),
    ];

    /// <summary>
    /// Null for an unknown Id, which IsOn reads as off.
    /// </summary>
    public static OptionInfo? Find(string id) => All.FirstOrDefault(o => o.Id == id);
}

/// <summary>
/// Settings of the corner marks: the tool, the depth, the sheet thickness, the offset from
/// the part edge and the rules for how many marks a part gets by its length.
/// </summary>
public sealed class CornerMarkSettings
{
    /// <summary>Smallest sheet thickness, mm.</summary>
    public const double MinSheetThickness = 3;

    /// <summary>Largest sheet thickness, mm.</summary>
    public const double MaxSheetThickness = 60;

    /// <summary>Номер инструмента в таблице — сверло присадки.</summary>
    public int? Tool { get; set; }

    /// <summary>Depth of a mark, mm.</summary>
    public double? Depth { get; set; }

    /// <summary>Sheet thickness, mm.</summary>
    public double? SheetThickness { get; set; }

    /// <summary>How many mm from the part edge.</summary>
    public double? Offset { get; set; }

    /// <summary>Ширина, меньше которой деталь считается узкой.</summary>
    public double? NarrowWidth { get; set; }

    /// <summary>Длина детали → количество меток: последнее правило — для остальных; правила меньше чем с 4 метками не берутся.</summary>
    public List<MarkRule>? Rules { get; set; }

    /// <summary>Сколько меток для детали заданной длины по правилам; без правил — 4.</summary>
    public int CountFor(double len)
    {
        // Rules with UpTo of zero or less, or with fewer than 4 marks, are dropped. The rest are
        // sorted by UpTo, so the order they are stored in does not matter.
        var rules = Rules?.Where(r => r.UpTo > 0 && r.Count >= 4).OrderBy(r => r.UpTo).ToList();
        // No rules, or none left after filtering, gives 4 marks.
        if (rules is null || rules.Count == 0) return 4;
        // Takes the first rule whose UpTo is at least len, with a 0.01 mm tolerance; longer parts
        // get the last rule. With rules (1000→4, 2000→6), len 1000.005 gives 4, len 1500 gives 6
        // and len 2500 gives 6.
        return (rules.FirstOrDefault(r => len <= r.UpTo + 0.01) ?? rules[^1]).Count;
    }
}

/// <summary>Правило количества меток: детали длиной до <see cref="UpTo"/> мм — <see cref="Count"/> меток.</summary>
public sealed class MarkRule
{
    /// <summary>
    /// A value of zero or less makes CountFor ignore this rule.
    /// </summary>
    public double UpTo { get; set; }
    /// <summary>
    /// A count below 4 makes CountFor ignore this rule.
    /// </summary>
    public int Count { get; set; }
}

/// <summary>
/// Convert options chosen by a worker: the option flags, the cutter diameter, the corner mark
/// settings, the label turning side and the machine.
/// </summary>
public sealed class ConvertOptions
{
    /// <summary>Флаги опций (Id из <see cref="OptionCatalog"/>): нет — взятый по умолчанию.</summary>
    public Dictionary<string, bool> On { get; set; } = new();

    /// <summary>Diameter of the cutter, mm.</summary>
    public double? CutterDiameter { get; set; } = 6.0;

    /// <summary>Настройки опции «Метки по углам».</summary>
    public CornerMarkSettings Marks { get; set; } = new();

    /// <summary>Turning side of the label: clockwise or counterclockwise.</summary>
    public bool LabelClockwise { get; set; } = true;

    /// <summary>
    /// Use the model's own postprocessor instead of the open one of the same machine.
    /// </summary>
    public bool OwnPost { get; set; }

    /// <summary>Model of the machine; not serialized.</summary>
    [JsonIgnore]
    public MachineModel? Machine { get; set; }

    /// <summary>Включена ли опция по коду (undescribed → её значение по умолчанию).</summary>
    public bool IsOn(string id) => On.TryGetValue(id, out var v) ? v : OptionCatalog.Find(id)?.DefaultOn ?? false;
}

/// <summary>A round hole: its position, diameter, depth and the program line it came from.</summary>
public sealed record Hole(Pt At, double Diameter, double Depth, int Line);

/// <summary>A groove from Begin to End: its width, depth, correction and the program line it came from.</summary>
public sealed record Groove(Pt Begin, Pt End, double Width, double Depth, int Correction, int Line);
