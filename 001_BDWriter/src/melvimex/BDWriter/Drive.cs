using System;

namespace melvimex.BDWriter
{
    public struct Drive
    {
        public string name;
        public string product;

        public override string ToString()
        {
            return String.Format("{0}  {1}", name, product);
        }
    }

}
