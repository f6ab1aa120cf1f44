// Ignore Spelling: VELTERO

namespace VELTERO
{
    /// <summary>
    /// One pin, switched to input with ToGPI before sampling and back with ToGPO before driving.
    /// </summary>
    public interface IGPIOCtrl
    {
        Levels Level { get; set; }
        void SetGPO(Levels lvl);
        Levels GetGPI();
        bool IsGPI();
        bool IsGPO();
        void ToGPI();
        void ToGPO();
    }

    public enum Levels
    {
        Low = 0,
        High = 1,
    }
}
