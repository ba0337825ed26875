namespace Business.Protocals
{
    public class HSJModbusProtocal : ModbusProtocol
    {
    }
}
