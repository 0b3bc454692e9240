/*
 * Unity component that only stores two Inspector-editable strings on a GameObject.
 */
using UnityEngine;

public class EnemyClickTarget : MonoBehaviour
{
	public string EnemyId;

	public string Kind;
}
