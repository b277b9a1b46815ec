namespace HiLevelIO
{
	//-- Типы подключения к устройству.
	public enum TypeOfConnect{ SyncComm=0, AsyncComm=1, TCPIP=2};
}
