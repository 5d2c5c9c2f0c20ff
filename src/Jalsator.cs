namespace ObraNor
{
    // Resultaat van een aanroep richting het portaal.
    delegate void ApiDone(int status, string body, string error);

    // Verbindingsstatus.
    enum Conn { Starting, Ok, Failing, Down, NeedLogin }
}
