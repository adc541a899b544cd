namespace DualSenseRain
{
    // Вид эффекта курка (TFx.Kind).
    internal enum TKind { Off, Resistance, Weapon, Bow, ChargeBuzz, Zones, PulseTrain, Vibration, RampResistance, RampVibration }

    internal enum GyroActivation { Auto, Off, Always, WhileL2, WhileTouchingTouchpad, ToggleTouchpadClick }

    internal enum GyroAxis { Yaw, Roll, PlayerSpace }

    internal enum TouchAction { None, Ping, Scoreboard, ScoreboardToggle, Equipment, Interact, Sprint, Jump, Pause }

    internal enum LightbarMode { Health, Survivor, Off }

    internal enum PlayerLedMode { Health, Player1, Off }
}
