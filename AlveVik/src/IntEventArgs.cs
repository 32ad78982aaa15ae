using System;

namespace AlveVik
{
    public class IntEventArgs : EventArgs
    {
        public IntEventArgs(int value)
        {
            Value = value;
        }

        public int Value
        {
            get;
        }
    }
}
