-- Placeholder of AHTip's price data, made for XPedition Setup's build: no real prices.
AHTipData = { scan = 1765400000, prices = {} }
