// The game's data namespace; ChestOpenController imports it, nothing in it is used.
namespace Assets.Scripts.Data.UserData
{
}
