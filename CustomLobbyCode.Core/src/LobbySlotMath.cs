/*
 * Derives lobby slot and player counts from per-slot flag lists, and open slots from a maximum and
 * a human count, keeping missing input apart from zero.
 */
using System;
using System.Collections.Generic;

namespace CustomLobbyCode.Core;

/// <summary>
/// Правила подсчета слотов и игроков лобби.
/// </summary>
public static class LobbySlotMath
{
    /// <summary>
    /// Слоты, в которых разрешен человек или бот.
    /// Если таких слотов нет, возвращается длина более длинного списка.
    /// </summary>
    public static int CountPermittedSlots(IReadOnlyList<bool> humanPermitted, IReadOnlyList<bool> botPermitted)
    {
        if (humanPermitted == null || botPermitted == null)
        {
            return 0;
        }

        // Only indices present in both lists are compared, and extra entries of the longer list
        // are never counted: human [T,F] with bot [F,T,T] gives 2.
        int length = Math.Min(humanPermitted.Count, botPermitted.Count);
        int permitted = 0;
        for (int i = 0; i < length; i++)
        {
            if (humanPermitted[i] || botPermitted[i])
            {
                permitted++;
            }
        }

        // When no slot is permitted, the longer list's length becomes the total, so [F,F] with
        // [F,F,F] gives 3 rather than 0.
        return permitted > 0 ? permitted : Math.Max(humanPermitted.Count, botPermitted.Count);
    }

    /// <summary>
    /// Число людей в лобби по флагу бота.
    /// </summary>
    public static int CountHumanPlayers(IReadOnlyList<bool> isBot)
    {
        if (isBot == null)
        {
            return 0;
        }

        int humans = 0;
        for (int i = 0; i < isBot.Count; i++)
        {
            if (!isBot[i])
            {
                humans++;
            }
        }

        return humans;
    }

    /// <summary>
    /// Открытые слоты: max(0, максимум - люди).
    /// Если одного значения не хватает, возвращается null, а не ноль.
    /// </summary>
    public static int? OpenSlots(int? maxSlots, int? humanPlayers)
    {
        // The result is clamped at zero: 4 slots with 6 humans gives 0.
        return maxSlots is null || humanPlayers is null
            ? null
            : Math.Max(0, maxSlots.Value - humanPlayers.Value);
    }
}
