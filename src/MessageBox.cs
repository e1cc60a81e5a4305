using UnityEngine;

// The message box prefab's component, which FWBinaryManager instantiates under the scene root.
public class MessageBox : MonoBehaviour
{
}
