// Stand-in for the simulator host's API (LaerdalSimulatorAPI), which is not to be had here.
// It holds only the members PipeConnector calls: Tools.CreateManikin, IManikin.GetParameterAppValue<T>,
// IParameterAppValue<T>.Value and ManikinNameEnum. The one parameter the code reads, the manikin
// server name (SAPS_ManikinServerName), comes from the environment variable of that name.
using System;

namespace LaerdalSimulatorAPI
{
    public enum ManikinNameEnum
    {
        UNKNOWN, Apollo, ResusiBaby, Kyle, JimmyScope1Download, JimmyScope2Download, Pediatric4y, Susie, AMY, SimBaby, Simbaby_AEDTest
    }

    public interface IParameterAppValue<T>
    {
        T Value { get; }
    }

    public interface IManikin
    {
        IParameterAppValue<T> GetParameterAppValue<T>(string name);
    }

    public static class Tools
    {
        public static IManikin CreateManikin(object owner, object settings)
        {
            return new Manikin();
        }

        private class Manikin : IManikin
        {
            public IParameterAppValue<T> GetParameterAppValue<T>(string name)
            {
                string text = Environment.GetEnvironmentVariable(name) ?? "";
                return new ParameterAppValue<T>((T)Convert.ChangeType(text, typeof(T)));
            }
        }

        private class ParameterAppValue<T> : IParameterAppValue<T>
        {
            public ParameterAppValue(T value) { Value = value; }
            public T Value { get; }
        }
    }
}
