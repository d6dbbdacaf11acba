namespace PelroTec.Operator.Servis;

internal static class ServiceRunner
{
    public static int Run() => throw new NotImplementedException();
}
