/*
 * Declares types that commands share: enums for data types and content type kinds, and plain
 * settings structs that bundle the options for altering an image, opening a form, showing a dialog
 * and formatting a number. It also declares a delegate that reads string values from a named data
 * source at a path, and the ICommandResult contract with its SuccessValue flag.
 */
using System;
using System.Collections.Generic;

namespace Norrevik.Tools.RulesLibrary
{
    internal enum DataType
    {
        Array,
        Object,
        String,
        Number,
        Boolean
    }

    internal enum ContentTypeType
    {
        Unspecified,
        DocumentSet,
        Folder
    }

    internal struct AlterImageSettings
    {
        internal int? Width;
        internal int? Height;
        internal bool MaintainProportions;
        internal int? Quality;
        internal string Format;
        internal string ImageData;
        internal string ImageXPath;
        internal string ImageDataSource;
    }

    internal struct OpenFormSettings
    {
        internal string Path;
        internal string Data;
        internal string Dsname;
        internal string XPath;
        internal string Mode;
        internal bool New;
    }

    internal struct ShowDialogSettings
    {
        internal string Caption;
        internal string Text;
        internal string Buttons;
        internal string Icon;
    }

    internal struct FormatNumberSettings
    {
        internal string Format;
        internal string Culture;
        internal double NumberToFormat;
    }

    /// <summary>
    /// Returns every value found at path in the data source named dataSourceName.
    /// </summary>
    internal delegate IEnumerable<string> GetValuesAccessor(string dataSourceName, string path);

    /// <summary>
    /// False is the first member and so the default, which means an unset Success reads as failure.
    /// </summary>
    public enum SuccessValue
    {
        False,
        True,
    };

    public interface ICommandResult
    {
        string Result { get; }
        SuccessValue Success { get; }
        string Error { get; }
    }

}
