/*
 * Stand-in for the game's item definition kinds (not the real game), each a bk3: Works' Item
 * tells an item's kind by them. A definition file picks one with its Class line.
 */
public class WeaponDefinition : bke { }
public class ClothingDefinition : bk3 { }
public class ShieldDefinition : bk3 { }
public class ProgramDefinition : bk3 { }
public class AmmoDefinition : bk3 { }
public class CurrencyDefinition : bk3 { }
public class ThrowableDefinition : bk3 { }
