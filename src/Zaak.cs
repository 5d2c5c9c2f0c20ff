/*
 * A plain data holder with four public fields and no behavior.
 */
namespace ObraNor
{
    class Zaak
    {
        public string Slug;
        public string Naam;
        public bool Gate;
        public int Waiting;
    }
}
