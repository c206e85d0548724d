==ZenteVexBeginScript==



==ZenteVexEndScript==