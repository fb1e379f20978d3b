using System.Collections.Generic;

/// <summary>
/// One player's result. GameWrapper sends score, millis and arrowHitInfos to the page when the
/// game finishes.
/// </summary>
public class GameResult
{
    public string playerName;
    public int score;
    public int shotsTaken;
    public int millis;
    public List<ArrowHitInfo> arrowHitInfos = new List<ArrowHitInfo>();

    public GameResult(string playerName, int initialScore)
    {
        this.playerName = playerName;
        score = initialScore;
    }
}
