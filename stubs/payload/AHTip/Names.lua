-- Placeholder of AHTip's item names, made for XPedition Setup's build: no real names.
AHTipNames = { scan = 1765400000, names = {} }
