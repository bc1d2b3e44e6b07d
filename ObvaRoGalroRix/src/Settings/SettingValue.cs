using System;
using System.CommandLine;
using System.CommandLine.Parsing;
// ReSharper disable UnusedAutoPropertyAccessor.Global

namespace ObvaRo.GalroRix.Settings;

/// <summary>
/// A application setting including metadata.
/// Also more generally stores the associated command line argument, if one is
/// specified fot the setting.
/// </summary>
/// <typeparam name="T">The type for the setting value.</typeparam>
public class SettingValue<T> : ISettingValue
{
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="name">The setting name.</param>
    /// <param name="description">The setting description.</param>
    /// <param name="category">The setting category.</param>
    /// <param name="defaultValue">The default value for the setting's value.</param>
    /// <param name="commandLineArgument">The command line argument used for this setting. Can be null.</param>
    public SettingValue(Settings.SettingNameEnum name, string description, Settings.SettingCategoryEnum category, T defaultValue, Argument commandLineArgument)
    {
        // Every setting starts at its default with source Default until config or the command line
        // changes it.
        Name = name;
        Description = description;
        Category = category;
        Source = Settings.SettingSource.Default;
        DefaultValue = defaultValue;
        Value = defaultValue;
        Argument = commandLineArgument;
        // The validator has no check of its own; running it at all marks the argument as present.
        // Argument must not be null here.
        Argument.AddValidator(_ =>
        {
            // Parsing order matters: this must be set before the handler reads HaveCommandLineArg.
            HaveCommandLineArg = true;
            return null;
        });
    }

    #region Members

    /// <summary>The name of the setting.</summary>
    public Settings.SettingNameEnum Name { get; }

    /// <summary>The description for the setting.</summary>
    public string Description { get; }

    /// <summary>The setting's category.</summary>
    public Settings.SettingCategoryEnum Category { get; }

    /// <summary>Enum = where this setting value was derived from.</summary>
    public Settings.SettingSource Source { get; set; }

    /// <summary>Whether this setting was specified on the command line.</summary>
    public bool HaveCommandLineArg { get; set; }

    /// <summary>The value for the setting.</summary>
    public T Value { get; set; }

    /// <summary>The default value for the setting.</summary>
    public T DefaultValue { get; set; }

    /// <summary>The setting's value type.</summary>
    public Type Type => typeof(T);

    /// <summary>The protential command line argument for the setting.</summary>
    public Argument Argument { get; set; }

    /// <summary>
    /// Convert this setting to a command-line option.
    /// </summary>
    /// <returns></returns>
    public Option GetCommandLineOption()
    {
        // Same pattern for all: --<setting-name>
        return new Option("--" + Name.ToString().ToLower(), Description) { Argument = Argument };
    }

    #endregion
}
