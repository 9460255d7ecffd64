/*
 * Decides what a press does when it may be a copy button. CopyButtonGate recognizes the pressed
 * element, and PressPolicy combines that answer with the formatter's result and the current
 * clipboard into a CopyAttempt. Only a Wrote attempt asks the caller to write the clipboard, while
 * an identical clipboard still counts as a handled press.
 */
using System;

namespace CustomLobbyCode.Core.Previous;

/// <summary>
/// Результат одной попытки копирования. <see cref="ShouldWrite"/> истина только когда
/// новое значение нужно записать в буфер обмена.
/// </summary>
public sealed class CopyAttempt
{
    public CopyAttempt(CopyAttemptKind kind, string text)
    {
        Kind = kind;
        Text = text ?? string.Empty;
    }

    /// <summary>Вердикт попытки.</summary>
    public CopyAttemptKind Kind { get; }

    /// <summary>Текст для копирования; пустой, если копировать нечего.</summary>
    public string Text { get; }

    /// <summary>
    /// Истина, если попытка поглотила нажатие: запись буфера обмена
    /// либо совпадение с уже скопированным значением.
    /// </summary>
    public bool Consumed => Kind is CopyAttemptKind.Wrote or CopyAttemptKind.IdenticalClipboard;

    /// <summary>
    /// Нужно ли писать в буфер обмена.
    /// </summary>
    public bool ShouldWrite => Kind == CopyAttemptKind.Wrote;

    public override string ToString()
    {
        return $"{Kind}{(Text.Length == 0 ? string.Empty : $" ({Text.Length} chars)")}";
    }
}

/// <summary>
/// Решение по нажатию копирования: по исходу формата и текущему буферу обмена
/// определить, пишется ли новое значение.
/// </summary>
public static class PressPolicy
{
    /// <summary>
    /// Решает судьбу одного нажатия.
    /// </summary>
    public static CopyAttempt Decide(bool isCopyButton, LobbyFormatResult formatted, string currentClipboard)
    {
        // Presses that are not copy presses are answered first, before any format result is looked
        // at.
        if (!isCopyButton)
        {
            return new CopyAttempt(CopyAttemptKind.NotCopyButton, string.Empty);
        }

        // A missing format result is reported the same way as a missing template.
        if (formatted is null)
        {
            return new CopyAttempt(CopyAttemptKind.NoTemplate, string.Empty);
        }

        // Ready text is compared ordinally with the clipboard. Equal text gives
        // IdenticalClipboard, which keeps the text but needs no write, and anything else gives
        // Wrote. Outcomes other than Ready and NoLobbyId map to NoTemplate.
        return formatted.Outcome switch
        {
            CopyOutcome.Ready => new CopyAttempt(
                string.Equals(currentClipboard, formatted.Text, StringComparison.Ordinal)
                    ? CopyAttemptKind.IdenticalClipboard
                    : CopyAttemptKind.Wrote,
                formatted.Text),
            CopyOutcome.NoLobbyId => new CopyAttempt(CopyAttemptKind.NoLobbyId, string.Empty),
            _ => new CopyAttempt(CopyAttemptKind.NoTemplate, string.Empty),
        };
    }
}

/// <summary>
/// Определяет, что нажата одна из кнопок копирования.
/// </summary>
public static class CopyButtonGate
{
    /// <summary>
    /// Нажатый элемент ненулевой и совпадает с одной из кнопок копирования.
    /// </summary>
    public static bool IsCopyButton(long pressed, long loadoutCopyButton, long settingsCopyButton)
    {
        // A zero press never matches, even when a button id is also zero.
        return pressed != 0 && (pressed == loadoutCopyButton || pressed == settingsCopyButton);
    }

    /// <summary>
    /// То же, но явно выключенная кнопка не считается; неизвестное состояние не мешает.
    /// </summary>
    public static bool IsCopyButton(long pressed, long loadoutCopyButton, long settingsCopyButton, bool? buttonEnabled)
    {
        // Only an explicit false blocks the press; null behaves like the three-argument overload.
        return buttonEnabled != false && IsCopyButton(pressed, loadoutCopyButton, settingsCopyButton);
    }
}
