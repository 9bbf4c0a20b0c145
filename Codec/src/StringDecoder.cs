/*
 * Holds a flag and an integer state, each replaced whole by its setter, with no other logic.
 */
namespace MT4Master
{
    //stan licencji ustawiany przez CheckLicense
    class StringDecoder
    {
        bool flag;
        int state;

        public void SetFlag(bool flag)
        {
            this.flag = flag;
        }

        public void SetState(int state)
        {
            this.state = state;
        }
    }
}
