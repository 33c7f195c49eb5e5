// Stands in for the Opto Engineering focus lens that OptoEngineeringAOL/OptoFocus drive, in the line protocol that driver uses.
namespace Devices
{
    /// <summary>Opto Engineering lens: ID? -> its ID (naming AOL); MOVE=&lt;value&gt; sets the focus, no answer.</summary>
    public class OptoEngineeringLens : LineDevice
    {
        public int Position;

        public OptoEngineeringLens(string link) : base(link) { }

        protected override string Answer(string command)
        {
            if (command == "ID?") return "OPTO ENGINEERING AOL";
            if (command.StartsWith("MOVE=") && int.TryParse(command.Substring(5), out int position)) Position = position;
            return null;
        }
    }
}
