// Stand-in for the game's MineCart: only its presence is tested.
public partial class MineCart : UnityEngine.MonoBehaviour
{
}
