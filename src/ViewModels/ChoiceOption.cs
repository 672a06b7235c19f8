namespace PhoneCamPro.ViewModels;

/// <summary>A stored value with the text shown for it.</summary>
public sealed record ChoiceOption(string Value, string Label);

/// <summary>One label and value line in the diagnostics tables.</summary>
public sealed record StatRow(string Label, string Value);
