using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The score panel of a game: one row of arrow slots per player, the totals, the active side and
/// a line of free text. Nothing is drawn here, so each change is written to the log.
/// </summary>
public class ScoreboardController : MonoBehaviour
{
    private readonly List<string>[] arrows = { new List<string>(), new List<string>() };
    private readonly int[] slots = new int[2];
    private readonly int[] totals = new int[2];
    private bool isVersusGame;
    private bool leftActive = true;
    private string miscText = "";

    public void Configure(bool isVersusGame, int numArrows, int initialScore)
    {
        this.isVersusGame = isVersusGame;
        for (int side = 0; side < 2; side++)
        {
            arrows[side].Clear();
            slots[side] = numArrows;
            totals[side] = initialScore;
        }
        leftActive = true;
        Debug.Log($"Scoreboard: {(isVersusGame ? "versus" : "single")} game, {numArrows} arrows, score {initialScore}");
    }

    public void UpdateTotals(int scoreOne, int scoreTwo, int elapsedMillis)
    {
        totals[0] = scoreOne;
        totals[1] = scoreTwo;
    }

    public void UpdateTotals(int score, int elapsedMillis)
    {
        totals[0] = score;
    }

    public void AddArrow(bool forPlayerOne, int arrowScore, string arrowScoreText, Color? color)
    {
        int side = forPlayerOne ? 0 : 1;
        arrows[side].Add(arrowScoreText);
        Debug.Log($"Scoreboard: {Row(side)}");
    }

    /// <summary>
    /// One more slot in the row, for a shot that does not use up an arrow.
    /// </summary>
    public void AddEmptySlot(bool forPlayerOne)
    {
        slots[forPlayerOne ? 0 : 1]++;
    }

    public void SetActiveLeft()
    {
        leftActive = true;
    }

    public void SetActiveRight()
    {
        leftActive = false;
    }

    /// <summary>
    /// Games set the text every frame; only a change is logged.
    /// </summary>
    public void SetMiscText(string text)
    {
        if (text == miscText) return;
        miscText = text;
        Debug.Log("Scoreboard text: " + text);
    }

    private string Row(int side)
    {
        var cells = arrows[side].Concat(Enumerable.Repeat("-", Mathf.Max(0, slots[side] - arrows[side].Count)));
        string marker = isVersusGame && (side == 0) == leftActive ? "*" : "";
        return $"{marker}player {side + 1} [{string.Join(" ", cells)}] total {totals[side]}";
    }
}
