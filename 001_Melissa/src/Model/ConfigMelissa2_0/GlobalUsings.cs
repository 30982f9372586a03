// ConfigMelissa2_0.DeviceConfig и др. пишутся из пространств имён Melissa и Melissa.ViewModel
global using ConfigMelissa2_0 = Melissa.Model.ConfigMelissa2_0;
