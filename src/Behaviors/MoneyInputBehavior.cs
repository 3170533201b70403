/*
 * Filters what a TextBox accepts, through the Enabled attached property, covering typed
 * characters, pasted text and the space key. Each typed or pasted change is first applied to a
 * copy of the current text at the selection. The change is kept only if the result passes
 * IsValidMoneyText: ASCII digits, at most one separator, and at most two digits after it. Pasted
 * text is normalized first: other characters are dropped, and the first dot, comma or culture
 * separator becomes the culture's separator.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RetirementPlanner.Behaviors;

/// <summary>
/// Restricts a <see cref="TextBox"/> to non-negative money with at most two decimal places
/// (for example <c>1000.00</c>) regardless of the user's keyboard or IME settings.
/// </summary>
public static class MoneyInput
{
    /// <summary>
    /// Setting this to true on a TextBox hooks the handlers, and setting it back to false unhooks
    /// them; any other element type is ignored.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(MoneyInput),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox textBox)
            return;

        if ((bool)e.NewValue)
        {
            DataObject.AddPastingHandler(textBox, OnPaste);
            textBox.PreviewTextInput += OnPreviewTextInput;
            textBox.PreviewKeyDown += OnPreviewKeyDown;
            InputMethod.SetIsInputMethodEnabled(textBox, false);
        }
        else
        {
            DataObject.RemovePastingHandler(textBox, OnPaste);
            textBox.PreviewTextInput -= OnPreviewTextInput;
            textBox.PreviewKeyDown -= OnPreviewKeyDown;
        }
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The space key is stopped at key-down rather than being left to the text check.
        if (e.Key == Key.Space)
            e.Handled = true;
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox)
            return;

        // Marking the event handled discards the input, while valid input passes through to the
        // TextBox.
        e.Handled = !IsValidInsertion(textBox, e.Text);
    }

    private static void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox textBox || !e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            e.CancelCommand();
            return;
        }

        var clipText = Convert.ToString(e.SourceDataObject.GetData(DataFormats.UnicodeText)) ?? string.Empty;
        // In a culture using '.', "1,234.56" normalizes to "1.23456": the first comma becomes the
        // separator and the later dot is dropped. The five decimals then fail validation, so the
        // paste is cancelled.
        var normalized = NormalizeMoneyText(clipText);
        if (normalized.Length == 0)
        {
            e.CancelCommand();
            return;
        }

        var current = textBox.Text ?? string.Empty;
        // Clamping keeps Remove and Insert in range even if the selection runs past the text.
        var previewStart = Math.Clamp(textBox.SelectionStart, 0, current.Length);
        var previewLength = Math.Clamp(textBox.SelectionLength, 0, current.Length - previewStart);
        var preview = current.Remove(previewStart, previewLength).Insert(previewStart, normalized);
        if (!IsValidMoneyText(preview))
        {
            e.CancelCommand();
            return;
        }

        // Swapping in the normalized data makes the TextBox insert the cleaned text instead of the
        // raw clipboard contents.
        e.DataObject = new DataObject(DataFormats.UnicodeText, normalized);
    }

    private static bool IsValidInsertion(TextBox textBox, string incoming)
    {
        if (string.IsNullOrEmpty(incoming))
            return false;

        foreach (var ch in incoming)
        {
            // Any character other than an ASCII digit or a separator rejects the whole input, so
            // letters, signs and spaces never get in.
            if (!char.IsAsciiDigit(ch) && !IsDecimalSeparator(ch))
                return false;
        }

        var current = textBox.Text ?? string.Empty;
        var selectionStart = Math.Clamp(textBox.SelectionStart, 0, current.Length);
        var selectionLength = Math.Clamp(textBox.SelectionLength, 0, current.Length - selectionStart);
        var preview = current.Remove(selectionStart, selectionLength).Insert(selectionStart, incoming);
        return IsValidMoneyText(preview);
    }

    internal static string NormalizeMoneyText(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // Every separator that is accepted, whichever one was typed, is written as the current
        // culture's separator.
        var decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        var sb = new StringBuilder(value.Length);
        var sawSeparator = false;
        foreach (var ch in value)
        {
            if (char.IsAsciiDigit(ch))
            {
                sb.Append(ch);
                continue;
            }

            if (!sawSeparator && IsDecimalSeparator(ch))
            {
                sb.Append(decimalSeparator);
                sawSeparator = true;
            }
        }

        return sb.ToString();
    }

    private static bool IsDecimalSeparator(char ch)
    {
        var sep = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        // A dot or comma counts in every culture, and the culture's own separator also counts when
        // it is a single character.
        return ch == '.' || ch == ',' || (sep.Length == 1 && ch == sep[0]);
    }

    internal static bool IsValidMoneyText(string value)
    {
        // Empty text is valid, which lets the box be cleared.
        if (value.Length == 0)
            return true;

        var sawSeparator = false;
        var decimals = 0;
        foreach (var ch in value)
        {
            if (char.IsAsciiDigit(ch))
            {
                // Only digits after the separator are counted, and the third such digit fails, so
                // "12.34" passes and "12.345" does not.
                if (sawSeparator && ++decimals > 2)
                    return false;

                continue;
            }

            if (!sawSeparator && IsDecimalSeparator(ch))
            {
                sawSeparator = true;
                continue;
            }

            // A second separator or any other character ends here, so "1.2.3" is rejected.
            return false;
        }

        return true;
    }
}
