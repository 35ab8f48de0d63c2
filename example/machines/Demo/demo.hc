function Add(a, b)
  return a + b
end
function Increment(a)
  return a + 1
end
