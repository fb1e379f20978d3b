/*
 * Runs a turn-based pong game on a table. Each arrow impact near the ball pushes it away from the
 * impact point. The active player's turn ends when the ball comes to rest, when an impact lands
 * outside the hit radius, or when the ball enters a goal. OnGameLoaded finds the scene objects and
 * wires both goal triggers to onPongTrigger, and OnGameStart serves to a random player.
 * OnArrowImpact, FixedUpdate and the goal coroutine share the flags ballStartMoving, ballMoving
 * and goalSequenceActive to decide when arrows may push the ball and when a turn is over. The
 * ball's light shows the active player's colour, and grey while the ball is in play.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class PongGameController : GameController
{
    private GameObject pongBall;

    private GameObject goalLeft;
    private GameObject goalRight;
    private GameObject goalText;

    /// <summary>
    /// Set when an impulse is applied. FixedUpdate turns it into ballMoving only once the ball
    /// exceeds 0.1 speed, because the impulse reaches the velocity only after a physics step.
    /// Checking for rest before that would see a still ball and end the turn at once.
    /// </summary>
    private bool ballStartMoving;
    private bool ballMoving;

    /// <summary>
    /// True for the whole goal coroutine. It blocks arrow pushes and FixedUpdate's rest check until
    /// the next serve.
    /// </summary>
    private bool goalSequenceActive;

    private float hitRadius;
    private float baseHitForce;

    protected override int numArrows => 10;

    public override void OnGameLoaded(StartGameMessageArgs gameArgs)
    {
        base.OnGameLoaded(gameArgs);

        // Defaults are a hit radius of 4 units and a base impulse of 3. A smallGoals value of 1
        // selects the small-goal layout, and any other value the wide one.
        hitRadius = gameArgs.GetFloatOrDefault("hitRadius", 4);
        baseHitForce = gameArgs.GetFloatOrDefault("baseHitForce", 3);
        int smallGoals = gameArgs.GetIntOrDefault("smallGoals", 0);

        endScreenDelay = 0;

        pongBall = GameObject.Find("Ball");
        goalLeft = GameObject.Find("GoalLeft");
        goalRight = GameObject.Find("GoalRight");
        goalText = GameObject.Find("GoalText");
        GameObject wallLeft = GameObject.Find("Table/BorderLeft");
        GameObject wallRight = GameObject.Find("Table/BorderRight");

        if (smallGoals == 1)
        {
            // Both goals get goalLeft's x and y scale and a z scale of 10.
            Vector3 newScale = new Vector3(goalLeft.transform.localScale.x, goalLeft.transform.localScale.y, 10);
            goalLeft.transform.localScale = newScale;
            goalRight.transform.localScale = newScale;
        } else
        {
            // Without small goals, the side borders are removed.
            wallLeft.SetActive(false);
            wallRight.SetActive(false);
        }
        goalText.SetActive(false);
        goalSequenceActive = false;

        // The ball's light reaches 0.3 units beyond the hit radius.
        pongBall.GetComponentInChildren<Light>().range = hitRadius + 0.3f;

        goalLeft.GetComponent<PongTarget>().OnPongTrigger = (target, other) => { onPongTrigger(target, other); };
        goalRight.GetComponent<PongTarget>().OnPongTrigger = (target, other) => { onPongTrigger(target, other); };
    }

    public override void OnArrowImpact(Vector2 hitPositionScreen)
    {
        base.OnArrowImpact(hitPositionScreen);

        // While the ball rolls or a goal is shown, further arrows still reach the base handler but
        // cannot push the ball.
        if (ballMoving || goalSequenceActive)
            return;

        HittableObject hitObject;
        RaycastHit hit;
        if (FindObjectAtImpact(hitPositionScreen, out hitObject, out hit, 512))
        {
            // Distance is measured with the ball projected to height 0, and the push points from
            // the impact toward the ball. With defaults, an impact 1 unit away gives
            // nonBouncingRange 3, hitScore 0.75 and an impulse of 3 + 17 × 0.75 = 15.75. Impacts
            // at 4 units or more push nothing.
            Vector3 impactDelta = new Vector3(pongBall.transform.position.x, 0, pongBall.transform.position.z) - hit.point;
            float impactDistance = impactDelta.magnitude;
            float nonBouncingRange = hitRadius - impactDistance;

            float hitScore = nonBouncingRange / hitRadius;

            if (nonBouncingRange > 0)
            {
                float impactForce = baseHitForce + 17 * hitScore;

                pongBall.GetComponent<Rigidbody>()
                        .AddForce(impactDelta.normalized*impactForce,ForceMode.Impulse);

                ballStartMoving = true;
                pongBall.GetComponentInChildren<Light>().DOColor(GaltedorColors.GALTEDOR_GREY, 0.5f);
            }
            else
            {
                // An impact outside the radius costs the turn: it scores 0 marked X and play
                // passes to the other player.
                AddScore(0, "X", GaltedorColors.GALTEDOR_GREY);
                switchActivePlayer();
            }
        }        
    }

    public void FixedUpdate()
    {
        if (goalSequenceActive)
            return;

        float ballMagnitude = pongBall.GetComponent<Rigidbody>().linearVelocity.magnitude;
        if (ballStartMoving && ballMagnitude > 0.1f) {
            ballMoving = true;
            ballStartMoving = false;
        }

        // A ball that drops below 0.1 speed after moving ended the shot without a goal, so the
        // turn scores 0 marked X and play switches.
        if (ballMoving && ballMagnitude < 0.1f)
        {
            ballMoving = false;
            AddScore(0, "X", GaltedorColors.GALTEDOR_GREY);
            switchActivePlayer();
        }
    }

    public override void OnGameStart(StartGameMessageArgs gameArgs)
    {
        base.OnGameStart(gameArgs);

        // Either player has an even chance to serve first.
        if (Random.value < 0.5)
        {
            serviceForOne();
        } else {
            serviceForTwo();
        }
    }

    protected override void activatePlayerOne()
    {
        base.activatePlayerOne();
        pongBall.GetComponentInChildren<Light>().DOColor(GaltedorColors.GALTEDOR_RED, 0.5f);
    }

    protected override void activatePlayerTwo()
    {
        base.activatePlayerTwo();
        pongBall.GetComponentInChildren<Light>().DOColor(GaltedorColors.GALTEDOR_YELLOW, 0.5f);
    }

    private IEnumerator goalSequence(GameObject goal)
    {
        goalSequenceActive = true;
        Material goalMaterial = goal.GetComponent<Renderer>().material;
        Color origColor = goalMaterial.color;

        // The goal and the text flash three times, each 0.5 s on in scaled time and 0.5 s off in
        // real time.
        for (int i = 0; i < 3; i++)
        {
            goalText.SetActive(true);
            goalMaterial.color = GaltedorColors.GALTEDOR_WHITE;
            yield return new WaitForSeconds(0.5f);
            goalText.SetActive(false);
            goalMaterial.color = origColor;
            yield return new WaitForSecondsRealtime(0.5f);
        }

        // The next serve goes to the player who was not active when the goal fell.
        if (activePlayer == playerTwoResult)
        {
            serviceForOne();
        } else
        {
            serviceForTwo();
        }
        goalSequenceActive = false;

    }

    private void serviceForTwo()
    {
        // Serve spots are x = 7 for player two and x = -7 for player one, with z random between -8
        // and 8.
        pongBall.transform.position = new Vector3(7, 0.1f, Random.value*16-8);
        activatePlayerTwo();
    }

    private void serviceForOne()
    {
        pongBall.transform.position = new Vector3(-7, 0.1f, Random.value*16-8);
        activatePlayerOne();
    }

    private void onPongTrigger(PongTarget goal, Collider other)
    {
        Debug.Log("onPongTrigger");
        if (other.gameObject == pongBall)
        {
            Debug.Log("GOAL");

            ballMoving = false;

            // A ball entering goalLeft during player one's turn, or goalRight during player two's,
            // scores 0 marked O for the active player and adds one point directly to the
            // opponent's result. Any other goal scores 1 marked G.
            if (activePlayer == playerOneResult && goal.gameObject == goalLeft)
            {
                AddScore(0, "O", GaltedorColors.GALTEDOR_RED);
                playerTwoResult.score += 1;
            }
            else if (activePlayer == playerTwoResult && goal.gameObject == goalRight)
            {
                AddScore(0, "O", GaltedorColors.GALTEDOR_RED);
                playerOneResult.score += 1;
            }
            else
            {
                AddScore(1, "G", GaltedorColors.GALTEDOR_GREEN);
            }

            // The ball is stopped before the flashes so it stays in place. ballMoving was cleared
            // above so that, after the sequence, FixedUpdate does not also count this shot as a
            // stop.
            Rigidbody rb = pongBall.GetComponent<Rigidbody>();
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;

            StartCoroutine(goalSequence(goal.gameObject));
        }
    }
}
