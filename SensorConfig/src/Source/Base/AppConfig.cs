/*
 * Holds serial-port, window placement, burst-sending and sensor settings as public mutable fields,
 * some with defaults and the rest starting at zero or false. Nothing here validates values, so
 * callers must keep them in range themselves.
 */
namespace SensorConfig.Source.Base
{
    class AppConfig
    {
        //nastavene hodnoty
        //---------- ulozene hodnoty --------------
        public string CommPort = ""; //31
        public int Speed; //32
        public int Parity; //33        
        public int StopBits; //34
        public int DataBits; //35
        public int CommTimeOut; //36
        public int WindowHeight = 640;    //38
        public int WindowWidth = 653;     //39
        public int PositionX;             //40
        public int PositionY;             //41

        public int BurstCharRepeat; //43
        public int SimpleRepeat; //44
        public int BurstRepeat;  //45
        public int AdresaZariadenia; //4
        public string BurstCharakter = "";  //46   reprezentuje pocet charakterov uvnutri burst pauzy
        public string BurstDelay = "";      //47    reprezentuje PauzuBURST resp. cas medzi opakovaniami charakteru pri usporenom odosielani
        public int RTSType;
        public int RTSTimeout = -1; // "System Defined"
        public int TimeoutPrePrijemDalsiehoZnaku = 100;//5

        /// <summary>
        /// Readonly, so unlike RTSTimeout it cannot be changed after construction.
        /// </summary>
        public readonly int RTSTimeout_9600 = 5;

        /// <summary>
        /// Both request templates are mutable array instances owned by this object, so any code
        /// that writes into them changes them for every later use of this AppConfig.
        /// </summary>
        public byte[] ReaPacket = new byte[] { 0x00, 0x03, 0x00, 0x00, 0x00, 0x04, 0x00, 0x00 };
        public byte[] hwswPacket = new byte[] { 0x00, 0x03, 0x00, 0x16, 0x00, 0x02, 0x00, 0x00 };

        public bool ActiveTemp;//14
        public bool ActiveRH;//15
        public bool ActivePress;//16

        /// <summary>
        /// Unsigned, so it can never hold a negative step.
        /// </summary>
        public uint TimeStep = 50;  //17
    }

}
