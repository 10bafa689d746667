namespace Calvavex.CameraSuite;

/// <summary>
/// Implicit values run 0 to 5. ThirdPerson is 0 and therefore the default of an unset field.
/// </summary>
public enum FirstPersonModes
{
    ThirdPerson,            //model visible (thirdperson)
    FirstPersonHelmet,      //helmets visible, but hair and beards hidden (firstperson)
    FirstPersonNoHelmet,    //everything hidden (firstperson)
    FirstPersonNoHelmetAlt, //beards visible if wearing a helmet, but are configurable (firstperson)
    FirstPersonOnlyWeapons, //everything hidden but weapons and shields (firstperson)
    FirstPersonNoBody,      //everything hidden but weapons, shields and arms (firstperson)
}
