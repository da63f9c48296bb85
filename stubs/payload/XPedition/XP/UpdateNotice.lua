-- Placeholder of XPedition's update notice, made for XPedition Setup's build; data only.
XPeditionUpdate = { state = "none" }
