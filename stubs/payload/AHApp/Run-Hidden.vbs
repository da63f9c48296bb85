' Placeholder of AHTip's hourly price updater runner, made for XPedition Setup's build: it updates nothing.
WScript.Quit 0
