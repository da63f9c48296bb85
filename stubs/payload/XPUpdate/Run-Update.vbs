' Placeholder of XPedition's hourly update runner, made for XPedition Setup's build: it installs nothing.
WScript.Quit 0
