/*
 * Declares two enum values, Welvitia and WelvitiaCDP, under ProcessUpdate.
 */
namespace Update_Welvitia
{
    public enum ProcessUpdate
    {
        Welvitia,
        WelvitiaCDP
    }
}
