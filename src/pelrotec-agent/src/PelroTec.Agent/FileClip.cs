namespace PelroTec.Agent;

public static class FileClip
{
    public readonly struct Item {
        public readonly string P;
        public readonly bool D;
        public readonly long S;
        public Item(string p, bool d, long s) {
            P = p;
            D = d;
            S = s;
        }
    }
}
