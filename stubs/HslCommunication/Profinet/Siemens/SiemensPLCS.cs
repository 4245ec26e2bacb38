// Stand-in for HslCommunication's SiemensPLCS enum (the real library is not served): the Siemens CPU families.
namespace HslCommunication.Profinet.Siemens;

public enum SiemensPLCS
{
    S1200 = 1,
    S300 = 2,
    S400 = 3,
    S1500 = 4,
    S200Smart = 5,
}
