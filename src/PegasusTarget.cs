/*
 * Forwards pause and resume to the Pegasus flythrough manager in the object's parents. It acts
 * only when the manager is enabled and the flythrough is in the matching Started or Paused state.
 * For targets with an animator, it leaves the flythrough alone once the target's animator is in
 * its die state.
 */
using UnityEngine;

public class PegasusTarget : MonoBehaviour
{
	[SerializeField]
	private bool isTargetObjectWithAnimator;

	private Pegasus.PegasusManager mPegasus;

	public void SetPaused(bool isPaused)
	{
		// The manager is looked up again on every call.
		this.mPegasus = this.GetComponentInParent<Pegasus.PegasusManager>();
		if (!this.mPegasus.enabled)
		{
			Debug.Log("Pegasus Name --> " + this.mPegasus.name + "  enabled?");
			return;
		}

		if (isTargetObjectWithAnimator)
		{
			Debug.Log("Pegasus Name --> " + this.mPegasus.name + "  " + isPaused);
			Pegasus.PegasusAnimator animator = this.mPegasus.m_target.GetComponent<Pegasus.PegasusAnimator>();
			if (animator != null && animator.m_animator != null)
			{
				AnimatorStateInfo stateInfo = animator.m_animator.GetCurrentAnimatorStateInfo(0);
				// Both spellings of the state name are checked, on base layer 0 only.
				if (stateInfo.IsName("Die") || stateInfo.IsName("die"))
				{
					return;
				}
			}
		}
		
		// Pausing acts only on a Started flythrough and resuming only on a Paused one, so repeated
		// calls change nothing.
		if (isPaused)
		{
			if (this.mPegasus.m_currentState == Pegasus.PegasusConstants.FlythroughState.Started)
			{
				this.mPegasus.PauseFlythrough();
			}
		}
		else
		{
			if (this.mPegasus.m_currentState == Pegasus.PegasusConstants.FlythroughState.Paused)
			{
				this.mPegasus.ResumeFlythrough();
			}
		}
	}
}
