namespace MelonLoader { }
