6:0:red:green
