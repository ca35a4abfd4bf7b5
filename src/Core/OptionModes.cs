/*
 * Enumerations of the choices for scaling, button layout, RtcMode, resume, filtering and save
 * type.
 */
namespace GBAForge.Core;

public enum ScaleMode { Integer, Fit, Stretch }

public enum ButtonLayout { PlayStation, Nintendo }

public enum RtcMode { Auto, On, Off }

public enum ResumeMode { Ask, Always, Off }

public enum FilterMode { Nearest, Smooth, Lcd, Crt }

public enum SaveType { Auto, Sram, Eeprom, Eeprom512, Flash512, Flash1M }
